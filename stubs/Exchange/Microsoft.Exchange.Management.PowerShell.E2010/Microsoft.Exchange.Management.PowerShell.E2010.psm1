# Stands in for the Exchange 2010 and 2013 Management Shell snap-in Microsoft.Exchange.Management.PowerShell.E2010: the cmdlets MonadMgrDlls runs, over the JSON state of ExchangeServer.ps1.
. (Join-Path $PSScriptRoot '../ExchangeServer.ps1')
