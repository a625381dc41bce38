# Placeholder for the app's launcher: the stand-in update server ships it so that an install has
# something to start. The real app is not part of this repository.
Write-Output "LingDa placeholder"
