# Stand-in for the broker admin command Get-BrokerApplication of the Delivery Controller: the
# applications published on this VDA, from "applications" of machine.json of the stand-in machine,
# an array of { "name", "executable", "workingDirectory" }. The controller ("controller" of
# machine.json) answers only to its own name (-AdminAddress).
function Get-BrokerApplication {
    param([string]$AdminAddress)
    $null = Connect-Controller $AdminAddress
    foreach ($application in [WindowsStandIn.Machine]::Array('applications')) {
        [pscustomobject]@{
            Name                  = [string]$application['name']
            CommandLineExecutable = [string]$application['executable']
            WorkingDirectory      = [string]$application['workingDirectory']
        }
    }
}
