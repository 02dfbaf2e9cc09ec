# Stands in for the Exchange server behind the Exchange Management Shell cmdlets MonadMgrDlls runs.
# The server is a JSON state file named by $env:EXCHANGE_STATE_FILE: Server {Name, Domain}, DelayMs (each change and
# each restored item waits that long), StorageGroups, Databases (with Backup: the mailboxes as the last backup holds
# them), Mailboxes (with Items), Users. Dot-sourced by both snap-in modules.

function Get-State
{
    if (-not $env:EXCHANGE_STATE_FILE) { throw 'EXCHANGE_STATE_FILE is not set.' }
    $s = Get-Content -Raw -LiteralPath $env:EXCHANGE_STATE_FILE | ConvertFrom-Json
    foreach ($n in 'StorageGroups', 'Databases', 'Mailboxes', 'Users') { $s | Add-Member -NotePropertyName $n -NotePropertyValue @($s.$n | Where-Object { $_ }) -Force }
    $s
}

function Save-State($s)
{
    $s | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $env:EXCHANGE_STATE_FILE
}

function Wait-Server($s)
{
    if ($s.DelayMs) { Start-Sleep -Milliseconds $s.DelayMs }
}

function Test-Id($obj, [string]$id)
{
    # An identity may be the name, the guid, or a path ending in the name (Server\StorageGroup\Database).
    $obj.Name -eq $id -or $obj.Guid -eq $id -or $id.EndsWith('\' + $obj.Name) -or $id.EndsWith('/' + $obj.Name)
}

function Find-Database($s, [string]$id, $public)
{
    $db = $s.Databases | Where-Object { (Test-Id $_ $id) -and ($null -eq $public -or [bool]$_.Public -eq $public) } | Select-Object -First 1
    if (-not $db) { Write-Error "The operation couldn't be performed because object '$id' couldn't be found on '$($s.Server.Name)'." }
    $db
}

function Find-StorageGroup($s, [string]$id)
{
    $sg = $s.StorageGroups | Where-Object { Test-Id $_ $id } | Select-Object -First 1
    if (-not $sg) { Write-Error "The operation couldn't be performed because object '$id' couldn't be found on '$($s.Server.Name)'." }
    $sg
}

function Find-User($s, [string]$id)
{
    $s.Users | Where-Object { $_.Name -eq $id -or $_.UserPrincipalName -eq $id -or $_.Alias -eq $id -or $_.SamAccountName -eq $id } | Select-Object -First 1
}

function Find-Mailbox($s, [string]$id, [string]$database)
{
    $s.Mailboxes | Where-Object {
        ($_.MailboxGuid -eq $id -or $_.DisplayName -eq $id -or $_.Alias -eq $id -or $_.UserPrincipalName -eq $id) -and
        ($(if ($database) { $_.Database -eq $database } else { -not ($s.Databases | Where-Object Name -eq $_.Database).Recovery }))
    } | Select-Object -First 1
}

function Out-Database($s, $db, [bool]$status)
{
    [pscustomobject]@{
        Name = $db.Name; Guid = $db.Guid; Identity = "$($s.Server.Name)\$($db.StorageGroup)\$($db.Name)"
        Server = $s.Server.Name; ServerName = $s.Server.Name; MasterType = 'Server'
        StorageGroup = "$($s.Server.Name)\$($db.StorageGroup)"; StorageGroupName = $db.StorageGroup
        Recovery = [bool]$db.Recovery; AllowFileRestore = [bool]$db.AllowFileRestore; EdbFilePath = $db.EdbFilePath
        Mounted = $(if ($status) { [bool]$db.Mounted } else { $null })
        BackupInProgress = $(if ($status) { [bool]$db.BackupInProgress } else { $null })
        LastFullBackup = $(if ($db.LastFullBackup) { [datetime]$db.LastFullBackup } else { $null })
        LastIncrementalBackup = $(if ($db.LastIncrementalBackup) { [datetime]$db.LastIncrementalBackup } else { $null })
    }
}

function Get-DatabaseList([bool]$public, [string]$Identity, [string]$Server, [bool]$Status)
{
    $s = Get-State
    if ($Server -and $Server -ne $s.Server.Name) { Write-Error "The Exchange server '$Server' couldn't be found."; return }
    if ($Identity) { $dbs = Find-Database $s $Identity $public } else { $dbs = $s.Databases | Where-Object { [bool]$_.Public -eq $public } }
    foreach ($db in $dbs) { Out-Database $s $db $Status }
}

function Get-MailboxDatabase
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server, [switch]$Status)
    Get-DatabaseList $false $Identity $Server $Status
}

function Get-PublicFolderDatabase
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server, [switch]$Status)
    Get-DatabaseList $true $Identity $Server $Status
}

function Out-StorageGroup($s, $sg)
{
    [pscustomobject]@{ Name = $sg.Name; Guid = $sg.Guid; Server = $s.Server.Name; Recovery = [bool]$sg.Recovery; LogFolderPath = $sg.LogFolder; SystemFolderPath = $sg.SystemFolderPath }
}

function Get-StorageGroup
{
    [CmdletBinding()]
    param([string]$Server, [switch]$Status)
    $s = Get-State
    if ($Server -and $Server -ne $s.Server.Name) { Write-Error "The Exchange server '$Server' couldn't be found."; return }
    foreach ($sg in $s.StorageGroups) { Out-StorageGroup $s $sg }
}

function Get-StorageGroupCopyStatus
{
    [CmdletBinding()]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $sg = Find-StorageGroup $s $Identity
    if ($sg) { [pscustomobject]@{ Identity = "$($s.Server.Name)\$($sg.Name)"; StorageGroupName = $sg.Name; SummaryCopyStatus = $(if ($sg.CopyStatus) { $sg.CopyStatus } else { 'Healthy' }) } }
}

function Get-ExchangeServer
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity)
    $s = Get-State
    if ($Identity -and $Identity -ne $s.Server.Name -and $Identity -ne "$($s.Server.Name).$($s.Server.Domain)") { Write-Error "The Exchange server '$Identity' couldn't be found."; return }
    [pscustomobject]@{ Name = $s.Server.Name; Domain = $s.Server.Domain; Fqdn = "$($s.Server.Name).$($s.Server.Domain)" }
}

function Mount-Database
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity, [switch]$AcceptDataLoss, [switch]$Force)
    $s = Get-State
    $db = Find-Database $s $Identity $null
    if (-not $db) { return }
    if ($db.Mounted) { Write-Error "Couldn't mount the database '$Identity': the database is already mounted. (hr=0x80070046)"; return }
    Wait-Server $s
    $db.Mounted = $true
    Save-State $s
}

function Dismount-Database
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $db = Find-Database $s $Identity $null
    if (-not $db) { return }
    Wait-Server $s
    $db.Mounted = $false
    Save-State $s
}

function Set-DatabaseFileRestore([bool]$public, [string]$Identity, [bool]$AllowFileRestore)
{
    $s = Get-State
    $db = Find-Database $s $Identity $public
    if (-not $db) { return }
    Wait-Server $s
    $db.AllowFileRestore = $AllowFileRestore
    Save-State $s
}

function Set-MailboxDatabase
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity, [bool]$AllowFileRestore)
    Set-DatabaseFileRestore $false $Identity $AllowFileRestore
}

function Set-PublicFolderDatabase
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity, [bool]$AllowFileRestore)
    Set-DatabaseFileRestore $true $Identity $AllowFileRestore
}

function Get-MailboxStatistics
{
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Database)
    $s = Get-State
    $db = Find-Database $s $Database $false
    foreach ($mb in $s.Mailboxes | Where-Object { $db -and $_.Database -eq $db.Name })
    {
        $size = [long](@($mb.Items) | Measure-Object -Property Size -Sum).Sum
        [pscustomobject]@{ DisplayName = $mb.DisplayName; MailboxGuid = $mb.MailboxGuid; Database = $mb.Database; ItemCount = @($mb.Items).Count; TotalItemSize = "$($size)B" }
    }
}

function New-StorageGroup
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$Server, [switch]$Recovery, [string]$LogFolder, [string]$SystemFolderPath)
    $s = Get-State
    if ($Server -ne $s.Server.Name) { Write-Error "The Exchange server '$Server' couldn't be found."; return }
    if ($s.StorageGroups | Where-Object Name -eq $Name) { Write-Error "Storage group '$Name' already exists on '$Server'."; return }
    $sg = [pscustomobject]@{ Name = $Name; Guid = [guid]::NewGuid().ToString(); Recovery = [bool]$Recovery; CopyStatus = 'Healthy'; LogFolder = $LogFolder; SystemFolderPath = $SystemFolderPath }
    $s.StorageGroups += $sg
    Save-State $s
    Out-StorageGroup $s $sg
}

function Remove-StorageGroup
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $sg = Find-StorageGroup $s $Identity
    if (-not $sg) { return }
    if ($s.Databases | Where-Object StorageGroup -eq $sg.Name) { Write-Error "Storage group '$Identity' can't be removed: it still contains databases."; return }
    $s.StorageGroups = @($s.StorageGroups | Where-Object Name -ne $sg.Name)
    Save-State $s
}

function New-MailboxDatabase
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$StorageGroup, [string]$MailboxDatabaseToRecover, [string]$EdbFilePath)
    $s = Get-State
    $sg = Find-StorageGroup $s $StorageGroup
    if (-not $sg) { return }
    if ($s.Databases | Where-Object Name -eq $Name) { Write-Error "Database '$Name' already exists."; return }
    $db = [pscustomobject]@{ Name = $Name; Guid = [guid]::NewGuid().ToString(); StorageGroup = $sg.Name; Public = $false; Recovery = $false; Mounted = $false
        AllowFileRestore = $false; BackupInProgress = $false; LastFullBackup = $null; LastIncrementalBackup = $null; EdbFilePath = $EdbFilePath; Backup = @() }
    if ($MailboxDatabaseToRecover)
    {
        if (-not $sg.Recovery) { Write-Error "Storage group '$StorageGroup' is not a recovery storage group."; return }
        $src = Find-Database $s $MailboxDatabaseToRecover $false
        if (-not $src) { return }
        $db.Recovery = $true
        # The recovery database holds what the backup of the database to recover holds.
        foreach ($b in @($src.Backup))
        {
            $s.Mailboxes += [pscustomobject]@{ DisplayName = $b.DisplayName; MailboxGuid = $b.MailboxGuid; Database = $Name; Items = @($b.Items) }
        }
    }
    $s.Databases += $db
    Save-State $s
    Out-Database $s $db $false
}

function Remove-MailboxDatabase
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $db = Find-Database $s $Identity $false
    if (-not $db) { return }
    if (-not $db.Recovery -and ($s.Mailboxes | Where-Object Database -eq $db.Name)) { Write-Error "Database '$Identity' contains one or more mailboxes."; return }
    $s.Mailboxes = @($s.Mailboxes | Where-Object Database -ne $db.Name)
    $s.Databases = @($s.Databases | Where-Object Name -ne $db.Name)
    Save-State $s
}

function Test-ItemFilter($item, $f)
{
    $folder = $item.Folder.TrimStart('\')
    $inFolder = { param($list) @($list | Where-Object { $folder -eq $_.TrimStart('\') -or $folder.StartsWith($_.TrimStart('\') + '\') }).Count -gt 0 }
    $has = { param($text, $words) @($words | Where-Object { "$text" -like "*$_*" }).Count -gt 0 }
    $attachments = @($item.Attachments) -join "`n"
    if ($f.IncludeFolders -and -not (& $inFolder $f.IncludeFolders)) { return $false }
    if ($f.ExcludeFolders -and (& $inFolder $f.ExcludeFolders)) { return $false }
    if ($f.StartDate -and [datetime]$item.Received -lt $f.StartDate) { return $false }
    if ($f.EndDate -and [datetime]$item.Received -gt $f.EndDate) { return $false }
    if ($f.SubjectKeywords -and -not (& $has $item.Subject $f.SubjectKeywords)) { return $false }
    if ($f.ContentKeywords -and -not (& $has $item.Body $f.ContentKeywords)) { return $false }
    if ($f.AttachmentFilenames -and -not @($item.Attachments | Where-Object { $n = $_; @($f.AttachmentFilenames | Where-Object { $n -like $_ }).Count -gt 0 }).Count) { return $false }
    if ($f.AllContentKeywords -and -not (& $has "$($item.Subject)`n$($item.Body)`n$attachments" $f.AllContentKeywords)) { return $false }
    $true
}

function Restore-Mailbox
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity, [Parameter(Mandatory)][string]$RSGDatabase, [string]$RSGMailbox,
        [string[]]$IncludeFolders, [string[]]$ExcludeFolders, [datetime]$StartDate, [datetime]$EndDate,
        [string[]]$SubjectKeywords, [string[]]$ContentKeywords, [string[]]$AttachmentFilenames, [string[]]$AllContentKeywords,
        [object]$Locale, [string]$GlobalCatalog, [string]$TargetFolder, [string]$ReportFile, [int]$BadItemLimit, [int]$MaxThreads, [switch]$ValidateOnly)
    $s = Get-State
    $target = Find-Mailbox $s $Identity $null
    if (-not $target) { Write-Error "The mailbox '$Identity' couldn't be found."; return }
    $rdb = Find-Database $s $RSGDatabase $false
    if (-not $rdb) { return }
    if (-not $rdb.Recovery) { Write-Error "Database '$RSGDatabase' is not a recovery database."; return }
    if (-not $rdb.Mounted) { Write-Error "Database '$RSGDatabase' is not mounted."; return }
    $source = Find-Mailbox $s $(if ($RSGMailbox) { $RSGMailbox } else { $target.MailboxGuid }) $rdb.Name
    if (-not $source) { Write-Error "The mailbox '$Identity' couldn't be found in the recovery database '$RSGDatabase'."; return }
    $items = @(@($source.Items) | Where-Object { Test-ItemFilter $_ $PSBoundParameters })
    $restored = 0
    for ($i = 0; $i -lt $items.Count; $i++)
    {
        Write-Progress -Activity "Restoring mailbox $($target.DisplayName)" -Status "$i of $($items.Count) items" -PercentComplete ([int](100 * $i / $items.Count))
        Wait-Server $s
        $copy = $items[$i] | Select-Object *
        if ($TargetFolder) { $copy.Folder = $TargetFolder.TrimEnd('\') + '\' + $copy.Folder.TrimStart('\') }
        if (@($target.Items | Where-Object { $_.Id -eq $copy.Id -and $_.Folder -eq $copy.Folder }).Count) { continue }
        $target.Items = @($target.Items) + $copy
        $restored++
    }
    Write-Progress -Activity "Restoring mailbox $($target.DisplayName)" -Completed
    if ($ReportFile) { "Restore-Mailbox $($target.DisplayName): $restored of $($items.Count) items restored." | Set-Content -LiteralPath $ReportFile }
    if (-not $ValidateOnly) { Save-State $s }
    [pscustomobject]@{ Identity = $target.DisplayName; RSGDatabase = $rdb.Name; RestoredItemCount = $restored; ValidateOnly = [bool]$ValidateOnly }
}

function Get-User
{
    [CmdletBinding()]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $u = Find-User $s $Identity
    if (-not $u) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found."; return }
    $u
}

function Test-NewUser($s, [string]$Name, [string]$UserPrincipalName)
{
    if ((Find-User $s $Name) -or (Find-User $s $UserPrincipalName)) { Write-Error "The user '$Name' ($UserPrincipalName) already exists."; return $false }
    $true
}

function New-Mailbox
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$UserPrincipalName, [string]$OrganizationalUnit,
        [Parameter(Mandatory)][string]$Database, [Parameter(Mandatory)][securestring]$Password, [string]$Alias, [string]$DisplayName,
        [string]$LastName, [string]$FirstName, [string]$Initials, [bool]$ResetPasswordOnNextLogon, [string]$SamAccountName)
    $s = Get-State
    $db = Find-Database $s $Database $false
    if (-not $db -or -not (Test-NewUser $s $Name $UserPrincipalName)) { return }
    if ($db.Recovery) { Write-Error "Can't create a mailbox in the recovery database '$Database'."; return }
    if (-not $Alias) { $Alias = $Name -replace '\s', '' }
    if (-not $DisplayName) { $DisplayName = $Name }
    $s.Users += [pscustomobject]@{ Name = $Name; UserPrincipalName = $UserPrincipalName; Alias = $Alias; SamAccountName = $SamAccountName; DisplayName = $DisplayName
        FirstName = $FirstName; LastName = $LastName; Initials = $Initials; OrganizationalUnit = $OrganizationalUnit; RecipientType = 'UserMailbox'; ResetPasswordOnNextLogon = $ResetPasswordOnNextLogon }
    $mb = [pscustomobject]@{ DisplayName = $DisplayName; MailboxGuid = [guid]::NewGuid().ToString(); Database = $db.Name; Alias = $Alias; UserPrincipalName = $UserPrincipalName; Items = @() }
    $s.Mailboxes += $mb
    Save-State $s
    $mb
}

function New-MailUser
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$ExternalEmailAddress, [Parameter(Mandatory)][string]$UserPrincipalName,
        [string]$OrganizationalUnit, [Parameter(Mandatory)][securestring]$Password, [string]$Alias, [string]$DisplayName, [string]$FirstName)
    $s = Get-State
    if (-not (Test-NewUser $s $Name $UserPrincipalName)) { return }
    $u = [pscustomobject]@{ Name = $Name; UserPrincipalName = $UserPrincipalName; Alias = $(if ($Alias) { $Alias } else { $Name -replace '\s', '' })
        DisplayName = $(if ($DisplayName) { $DisplayName } else { $Name }); FirstName = $FirstName; OrganizationalUnit = $OrganizationalUnit; RecipientType = 'MailUser'; ExternalEmailAddress = $ExternalEmailAddress }
    $s.Users += $u
    Save-State $s
    $u
}

function Disable-MailUser
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity)
    $s = Get-State
    $u = Find-User $s $Identity
    if (-not $u -or $u.RecipientType -ne 'MailUser') { Write-Error "The mail user '$Identity' couldn't be found."; return }
    $u.RecipientType = 'User'
    $u.ExternalEmailAddress = $null
    Save-State $s
}

function Enable-Mailbox
{
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Position = 0, Mandatory)][string]$Identity, [Parameter(Mandatory)][string]$Database, [string]$Alias)
    $s = Get-State
    $u = Find-User $s $Identity
    if (-not $u) { Write-Error "The user '$Identity' couldn't be found."; return }
    if ($u.RecipientType -ne 'User') { Write-Error "The user '$Identity' is already a $($u.RecipientType)."; return }
    $db = Find-Database $s $Database $false
    if (-not $db) { return }
    if ($Alias) { $u.Alias = $Alias }
    $u.RecipientType = 'UserMailbox'
    $mb = [pscustomobject]@{ DisplayName = $u.DisplayName; MailboxGuid = [guid]::NewGuid().ToString(); Database = $db.Name; Alias = $u.Alias; UserPrincipalName = $u.UserPrincipalName; Items = @() }
    $s.Mailboxes += $mb
    Save-State $s
    $mb
}

Export-ModuleMember -Function Get-MailboxDatabase, Get-PublicFolderDatabase, Get-StorageGroup, Get-StorageGroupCopyStatus, Get-ExchangeServer,
    Mount-Database, Dismount-Database, Set-MailboxDatabase, Set-PublicFolderDatabase, Get-MailboxStatistics, New-StorageGroup, Remove-StorageGroup,
    New-MailboxDatabase, Remove-MailboxDatabase, Restore-Mailbox, Get-User, New-Mailbox, New-MailUser, Disable-MailUser, Enable-Mailbox
