# Stand-in for the controller's Get-BrokerMachine: the machines in "controller" of the stand-in
# machine's machine.json whose DNS name is the one asked for. The controller answers only to its
# own name (-AdminAddress). This machine's own names (localhost, its host name) stand for the
# stand-in VDA, whose DNS name is computerName.domain of machine.json.
function Get-BrokerMachine {
    param([string]$AdminAddress, [string]$DNSName)
    $machine = Connect-Controller $AdminAddress
    $controller = $machine.controller
    if ($DNSName -in @('localhost', [System.Net.Dns]::GetHostName())) {
        $DNSName = "$($machine.computerName).$($machine.domain)"
    }
    $controller.machines | Where-Object { -not $DNSName -or $_.DNSName -like $DNSName }
}
