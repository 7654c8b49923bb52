# Stand-in for the controller's Get-BrokerCatalog: the catalogs in "controller" of the stand-in
# machine's machine.json, by name. The controller answers only to its own name (-AdminAddress).
function Get-BrokerCatalog {
    param([string]$AdminAddress, [string]$Name)
    (Connect-Controller $AdminAddress).controller.catalogs | Where-Object { -not $Name -or $_.Name -like $Name }
}
