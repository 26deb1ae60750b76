# Stand-in for Windows' Appx module: an installed package is a folder WindowsApps/<Name>_* of the
# current directory, which stands for the machine.

function Get-AppxPackage {
    [CmdletBinding()]
    param([string]$Name)
    Get-ChildItem -Path WindowsApps -Directory -Filter "$($Name)_*" -ErrorAction SilentlyContinue |
        ForEach-Object { [pscustomobject]@{ Name = $Name; PackageFullName = $_.Name; InstallLocation = $_.FullName } }
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$Package)
    process { Remove-Item -LiteralPath $Package.InstallLocation -Recurse -Force }
}
