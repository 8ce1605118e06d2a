# Stand-in for the vendor's BIOS module. The BIOS is a JSON file named by $env:IXVEVO_BIOS_FILE,
# holding SetupPasswordIsSet, Settings and Updates; it is read at every call and written back
# after a change. Only the cmdlets and parameters that the library calls.

function Read-StandInBios
{
    Get-Content -Raw -LiteralPath $env:IXVEVO_BIOS_FILE | ConvertFrom-Json -DateKind String
}

function Write-StandInBios($bios)
{
    ConvertTo-Json -InputObject $bios -Depth 5 | Set-Content -LiteralPath $env:IXVEVO_BIOS_FILE
}

function Find-StandInSetting($bios, $name)
{
    $setting = $bios.Settings | Where-Object { $_.Name -eq $name } | Select-Object -First 1
    if (-not $setting)
    {
        Write-Error ("No BIOS setting named '{0}'." -f $name)
    }
    $setting
}

function Get-HPBIOSSettingsList
{
    [CmdletBinding()]
    param([string] $Format)
    ConvertTo-Json -InputObject @((Read-StandInBios).Settings) -Depth 5
}

function Get-HPBIOSSettingValue
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)] [string] $Name)
    $setting = Find-StandInSetting (Read-StandInBios) $Name
    if ($setting)
    {
        $setting.Value
    }
}

function Set-HPBIOSSettingValue
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)] [string] $Name, [Parameter(Mandatory = $true)] [AllowEmptyString()] [string] $Value)
    $bios = Read-StandInBios
    $setting = Find-StandInSetting $bios $Name
    if (-not $setting)
    {
        return
    }
    if ($setting.IsReadOnly)
    {
        Write-Error ("BIOS setting '{0}' is read-only." -f $Name)
        return
    }
    if ($setting.Class -eq 'HPBIOS_BIOSEnumeration')
    {
        # The value lists every possible value, the chosen one marked '*'.
        $chosen = $Value -split ',' | Where-Object { $_.StartsWith('*') } | ForEach-Object { $_.Substring(1) } | Select-Object -First 1
        if ($setting.PossibleValues -cnotcontains $chosen)
        {
            Write-Error ("'{0}' is not a possible value of '{1}'." -f $chosen, $Name)
            return
        }
        $Value = $chosen
    }
    $setting.Value = $Value
    Write-StandInBios $bios
}

function Get-HPBIOSSetupPasswordIsSet
{
    [CmdletBinding()]
    param()
    [bool](Read-StandInBios).SetupPasswordIsSet
}
