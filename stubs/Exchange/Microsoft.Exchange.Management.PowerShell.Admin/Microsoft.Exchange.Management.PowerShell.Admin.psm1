# Stands in for the Exchange 2007 Management Shell snap-in Microsoft.Exchange.Management.PowerShell.Admin: the cmdlets MonadMgrDlls runs, over the JSON state of ExchangeServer.ps1.
. (Join-Path $PSScriptRoot '../ExchangeServer.ps1')
