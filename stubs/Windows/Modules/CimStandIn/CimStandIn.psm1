# Stand-in for Windows: the commands of remote management that PowerShell has on Windows only
# (CimCmdlets: New-CimSession, Remove-CimSession, Get-CimInstance, Invoke-CimMethod with -CimSession;
# Test-WSMan), answered by the remote VDA stand-in of the back end (stubs/RemoteVDA/RemoteVDA.cs).

function New-CimSession {
    param([Parameter(Position = 0)][string[]]$ComputerName, [pscredential]$Credential)
    foreach ($name in $ComputerName) {
        [WindowsStandIn.RemoteVDA]::Logon($name, $Credential.UserName, $Credential.GetNetworkCredential().Password)
    }
}

function Remove-CimSession {
    param([Parameter(Position = 0, ValueFromPipeline = $true)]$CimSession)
}

function Get-CimInstance {
    param([Parameter(Position = 0)][string]$ClassName, $CimSession, [string]$Namespace = 'root\cimv2', [string]$Filter, [string]$Query)
    if (-not $Query) { $Query = "SELECT * FROM $ClassName" + $(if ($Filter) { " WHERE $Filter" }) }
    foreach ($instance in $CimSession.Query($Namespace, $Query)) { [pscustomobject]$instance }
}

function Invoke-CimMethod {
    param([Parameter(Position = 0)][string]$ClassName, $CimSession, [string]$Namespace = 'root\cimv2', [string]$Query, [string]$MethodName, [hashtable]$Arguments = @{})
    [pscustomobject]$CimSession.Invoke($Namespace, $ClassName, $Query, $MethodName, $Arguments)
}

function Test-WSMan {
    param([Parameter(Position = 0)][string]$ComputerName, [pscredential]$Credential, [string]$Authentication)
    [pscustomobject]@{ ProductVersion = 'OS: 0.0.0 SP: 0.0 Stack: ' + [WindowsStandIn.RemoteVDA]::StackVersion($ComputerName) }
}

Export-ModuleMember -Function New-CimSession, Remove-CimSession, Get-CimInstance, Invoke-CimMethod, Test-WSMan
