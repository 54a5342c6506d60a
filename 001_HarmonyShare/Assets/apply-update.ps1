# Applies a verified .hspatch to Harmony Share once the client has closed, then starts the client again.
param(
    [Parameter(Mandatory)][string]$PatchPath,
    [Parameter(Mandatory)][string]$InstallRoot,
    [Parameter(Mandatory)][string]$ExpectedFromVersion,
    [Parameter(Mandatory)][string]$TargetVersion,
    [Parameter(Mandatory)][string]$ExpectedSha256,
    [Parameter(Mandatory)][int]$ClientProcessId,
    [Parameter(Mandatory)][string]$ExecutablePath,
    [Parameter(Mandatory)][string]$ServerUrl,
    [Parameter(Mandatory)][string]$ReadyPath
)
$ErrorActionPreference = 'Stop'
[IO.File]::WriteAllText("$ReadyPath.tmp", "$PID")
[IO.File]::Move("$ReadyPath.tmp", $ReadyPath)
$folder = [IO.Path]::GetDirectoryName($PatchPath)
$log = Join-Path $folder 'apply-update.log'
$staging = Join-Path $folder ('staging-' + [guid]::NewGuid().ToString('N'))
function Write-Log([string]$Message) { Add-Content -LiteralPath $log -Value "$(Get-Date -Format o) $Message" }
function Get-Sha256([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }
function Get-SafeRelative([string]$Path) {
    $relative = $Path.Replace('\', '/')
    $parts = $relative.Split('/')
    if ([string]::IsNullOrWhiteSpace($relative) -or [IO.Path]::IsPathRooted($relative) -or $parts -contains '' -or $parts -contains '.' -or $parts -contains '..') { throw "Unsafe path $Path." }
    $relative
}
$code = 0
try {
    Write-Log "Patching $ExpectedFromVersion to $TargetVersion from $PatchPath."
    $client = Get-Process -Id $ClientProcessId -ErrorAction SilentlyContinue
    if ($client -and -not $client.WaitForExit(120000)) { throw 'Harmony Share did not close.' }
    Start-Sleep -Seconds 1
    if ((Get-Sha256 $PatchPath) -ne $ExpectedSha256.ToLowerInvariant()) { throw 'The patch does not match the signed checksum.' }
    Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem
    $zip = [IO.Compression.ZipFile]::OpenRead($PatchPath)
    try {
        $entry = $zip.GetEntry('patch.json')
        if (-not $entry) { throw 'The patch has no patch.json.' }
        $reader = New-Object IO.StreamReader($entry.Open())
        try { $info = $reader.ReadToEnd() | ConvertFrom-Json } finally { $reader.Dispose() }
        if ($info.fromVersion -ne $ExpectedFromVersion -or $info.toVersion -ne $TargetVersion) { throw "The patch is for $($info.fromVersion) to $($info.toVersion)." }
        foreach ($file in $info.files) {
            $relative = Get-SafeRelative $file.path
            $entry = $zip.GetEntry('files/' + $relative)
            if (-not $entry) { throw "$($file.path) is missing from the patch." }
            $target = Join-Path $staging $relative
            [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($target))
            [IO.Compression.ZipFileExtensions]::ExtractToFile($entry, $target, $true)
            if ((Get-Sha256 $target) -ne "$($file.sha256)".ToLowerInvariant()) { throw "$($file.path) does not match the patch checksum." }
        }
    } finally { $zip.Dispose() }
    foreach ($file in $info.files) {
        $relative = Get-SafeRelative $file.path
        $destination = Join-Path $InstallRoot $relative
        [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($destination))
        [IO.File]::Copy((Join-Path $staging $relative), $destination, $true)
    }
    Write-Log "Harmony Share $TargetVersion is installed."
} catch {
    Write-Log "Patch failed: $_"
    $code = 1
} finally {
    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force -ErrorAction SilentlyContinue }
}
if (-not (Get-Process -Id $ClientProcessId -ErrorAction SilentlyContinue)) { Start-Process -FilePath $ExecutablePath -ArgumentList ('"' + $ServerUrl + '"') }
exit $code
