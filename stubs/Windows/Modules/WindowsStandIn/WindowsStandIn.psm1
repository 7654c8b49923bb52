# Stand-in for Windows: the Windows PowerShell commands that the checks' fix scripts run
# (Get-Service, Start-Service, Test-ComputerSecureChannel), acting on the stand-in machine
# through the back end's Windows stand-in types.

function Get-Service {
    param([Parameter(Position = 0)][string[]]$Name)
    foreach ($service in [System.ServiceProcess.ServiceController, VDAAssistant.Backend]::GetServices()) {
        if (-not $Name -or ($Name | Where-Object { $service.ServiceName -like $_ })) {
            [pscustomobject]@{ Name = $service.ServiceName; DisplayName = $service.DisplayName; Status = [string]$service.Status }
        }
    }
}

function Start-Service {
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName = $true)][string[]]$Name)
    process {
        foreach ($one in $Name) {
            ([System.ServiceProcess.ServiceController, VDAAssistant.Backend]::new($one)).Start()
        }
    }
}

function Test-ComputerSecureChannel {
    param([switch]$Repair)
    $domain = [WindowsStandIn.Machine]::Text('domain')
    if (-not $domain) { return $false }
    try {
        $account = [System.Security.Principal.NTAccount, VDAAssistant.Backend]::new("$domain\$([Environment]::MachineName)`$")
        $null = $account.Translate([System.Security.Principal.SecurityIdentifier, VDAAssistant.Backend])
        return $true
    } catch {
        return $false
    }
}

Export-ModuleMember -Function Get-Service, Start-Service, Test-ComputerSecureChannel
