# Stand-in for the Delivery Controller's broker admin PowerShell commands: each command is one
# .ps1 file beside this module and answers from the controller data of the stand-in machine.
# The stand-in machine's machine.json, once its controller ("controller") answers to the name asked
# for (-AdminAddress); the controller, on this machine, answers to its own name and to localhost.
function Connect-Controller([string]$AdminAddress) {
    $machine = Get-Content -Raw -Path (Join-Path ([WindowsStandIn.Machine]::Folder) 'machine.json') | ConvertFrom-Json
    if (-not $machine.controller -or ($machine.controller.name -ne $AdminAddress -and $AdminAddress -ne 'localhost')) {
        throw "The controller $AdminAddress could not be contacted."
    }
    $machine
}
foreach ($command in Get-ChildItem -Path $PSScriptRoot -Filter *.ps1) {
    . $command.FullName
}
Export-ModuleMember -Function Get-Broker*
