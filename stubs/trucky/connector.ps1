# Stand-in for the Trucky connector, the local app that TruckyLauncher starts. It is not the real
# connector: it only serves the dashboard files of its own folder and the version API on
# http://127.0.0.1:4180/ so that the launcher's launch job can run on this machine.
#
# Usage: pwsh -NoProfile -File connector.ps1 [-NoBrowser] [-Port 4180]
#   -NoBrowser  serve only; without it the dashboard URL is opened in the default browser once the
#               listener is up (the launcher passes it, since it shows the dashboard itself).
#   -Port       the local port (the launcher checks 4180).
param(
    [switch]$NoBrowser,
    [int]$Port = 4180
)

$ErrorActionPreference = 'Stop'
$root = $PSScriptRoot
$prefix = "http://127.0.0.1:$Port/"
$dashboardUrl = $prefix + '#dashboard'

# Content types of the files that the dashboard is made of; anything else is sent as bytes.
$contentTypes = @{
    '.html' = 'text/html; charset=utf-8'
    '.js'   = 'application/javascript; charset=utf-8'
    '.css'  = 'text/css; charset=utf-8'
    '.json' = 'application/json; charset=utf-8'
    '.png'  = 'image/png'
    '.svg'  = 'image/svg+xml'
    '.ico'  = 'image/x-icon'
}

function Write-Log([string]$message) {
    Write-Host ('[connector {0:HH:mm:ss}] {1}' -f (Get-Date), $message)
}

# The version is the one that the local feed names, so the dashboard shows the installed release.
function Get-ConnectorVersion {
    $feedPath = Join-Path $root 'update-feed.json'
    try {
        $feed = Get-Content -Raw -LiteralPath $feedPath | ConvertFrom-Json
        if ($feed.latestVersion) { return [string]$feed.latestVersion }
    } catch {
        Write-Log "update-feed.json illisible : $($_.Exception.Message)"
    }
    return '0.0.0'
}

function Send-Bytes($response, [int]$status, [string]$contentType, [byte[]]$body) {
    $response.StatusCode = $status
    $response.ContentType = $contentType
    $response.Headers['Cache-Control'] = 'no-store'
    $response.ContentLength64 = $body.Length
    # A HEAD request gets the headers of the GET answer and no body.
    if ($body.Length -gt 0 -and -not $script:headOnly) { $response.OutputStream.Write($body, 0, $body.Length) }
    $response.OutputStream.Close()
}

function Send-Text($response, [int]$status, [string]$contentType, [string]$text) {
    Send-Bytes $response $status $contentType ([System.Text.Encoding]::UTF8.GetBytes($text))
}

# Maps a request path to a file of this folder; a path that leaves the folder gives $null.
function Resolve-StaticFile([string]$urlPath) {
    $relative = [System.Uri]::UnescapeDataString($urlPath).TrimStart('/')
    if ([string]::IsNullOrEmpty($relative)) { $relative = 'index.html' }
    $full = [System.IO.Path]::GetFullPath((Join-Path $root $relative))
    $base = [System.IO.Path]::GetFullPath($root).TrimEnd([System.IO.Path]::DirectorySeparatorChar) + [System.IO.Path]::DirectorySeparatorChar
    if (-not $full.StartsWith($base, [System.StringComparison]::Ordinal)) { return $null }
    if (-not (Test-Path -LiteralPath $full -PathType Leaf)) { return $null }
    return $full
}

function Invoke-Request($context) {
    $request = $context.Request
    $response = $context.Response
    $path = $request.Url.AbsolutePath
    $script:headOnly = ($request.HttpMethod -eq 'HEAD')

    if ($request.HttpMethod -ne 'GET' -and $request.HttpMethod -ne 'HEAD') {
        $response.Headers['Allow'] = 'GET, HEAD'
        Send-Text $response 405 'text/plain; charset=utf-8' 'Methode non autorisee'
        return
    }

    if ($path -eq '/api/version') {
        $payload = [ordered]@{ name = 'Trucky'; version = $script:version; port = $Port }
        Send-Text $response 200 'application/json; charset=utf-8' ($payload | ConvertTo-Json -Compress)
        return
    }

    $file = Resolve-StaticFile $path
    if ($null -eq $file) {
        Send-Text $response 404 'text/plain; charset=utf-8' ('Introuvable : ' + $path)
        return
    }

    $extension = [System.IO.Path]::GetExtension($file).ToLowerInvariant()
    $type = $contentTypes[$extension]
    if ($null -eq $type) { $type = 'application/octet-stream' }
    Send-Bytes $response 200 $type ([System.IO.File]::ReadAllBytes($file))
}

$script:version = Get-ConnectorVersion
$listener = [System.Net.HttpListener]::new()
$listener.Prefixes.Add($prefix)
$listener.Start()
Write-Log "Trucky $($script:version) ecoute sur $prefix (dossier $root)"

if (-not $NoBrowser) {
    try { Start-Process $dashboardUrl } catch { Write-Log "Navigateur introuvable : $($_.Exception.Message)" }
}

try {
    while ($listener.IsListening) {
        $context = $listener.GetContext()
        try {
            Invoke-Request $context
            Write-Log "$($context.Request.HttpMethod) $($context.Request.Url.PathAndQuery) -> $($context.Response.StatusCode)"
        } catch {
            Write-Log "Erreur sur $($context.Request.Url.PathAndQuery) : $($_.Exception.Message)"
            try { Send-Text $context.Response 500 'text/plain; charset=utf-8' 'Erreur interne' } catch { }
        }
    }
} finally {
    $listener.Stop()
    $listener.Close()
}
