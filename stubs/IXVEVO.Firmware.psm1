# Stand-in for the vendor's firmware module: the BIOS updates are the Updates of the stand-in BIOS
# file (see IXVEVO.ClientManagement.psm1, whose Read-StandInBios, Find-StandInSetting and
# Write-StandInBios it uses).

function Get-HPBIOSUpdates
{
    [CmdletBinding()]
    param([switch] $Check, [switch] $Flash, [string] $BitLocker, [switch] $Yes)
    $bios = Read-StandInBios
    $newest = $bios.Updates | Sort-Object { [version]$_.Ver } -Descending | Select-Object -First 1
    $setting = Find-StandInSetting $bios 'System BIOS Version'
    if ($Check)
    {
        # True when the BIOS is not older than the newest update.
        return (-not $newest) -or ([version][regex]::Match($setting.Value, '\d+(\.\d+)+').Value -ge [version]$newest.Ver)
    }
    if ($Flash)
    {
        # The flashed BIOS names the newest update's version and date.
        $setting.Value = $setting.Value -replace '\d+(\.\d+)+.*$', ('{0} {1}' -f $newest.Ver, $newest.Date)
        Write-StandInBios $bios
        return
    }
    $bios.Updates
}
