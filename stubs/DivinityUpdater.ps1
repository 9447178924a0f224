# Plain stand-in for the updater script that the install puts beside the launcher; the update
# server behind it is not rebuilt. Exits with DIVINITY_UPDATE_EXIT (0 when unset).
param([switch]$NoLaunch)
Write-Output "DivinityUpdater stand-in (NoLaunch: $NoLaunch)"
exit [int]$env:DIVINITY_UPDATE_EXIT
