# Stand-in for the controller's Get-BrokerCatalog: the catalogs in "controller" of the stand-in
# machine's machine.json, by name. The controller answers only to its own name (-AdminAddress).
function Get-BrokerCatalog {
    param([string]$AdminAddress, [string]$Name)
    $controller = (Get-Content -Raw -Path (Join-Path ([WindowsStandIn.Machine]::Folder) 'machine.json') | ConvertFrom-Json).controller
    if (-not $controller -or $controller.name -ne $AdminAddress) {
        throw "The controller $AdminAddress could not be contacted."
    }
    $controller.catalogs | Where-Object { -not $Name -or $_.Name -like $Name }
}
