# Stand-in for the Delivery Controller's broker admin PowerShell commands: each command is one
# .ps1 file beside this module and answers from the controller data of the stand-in machine.
foreach ($command in Get-ChildItem -Path $PSScriptRoot -Filter *.ps1) {
    . $command.FullName
}
Export-ModuleMember -Function *
