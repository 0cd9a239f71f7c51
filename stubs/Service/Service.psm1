# Stands in for the Windows Get-Service cmdlet: a service is the file $STUBS_STATE/services/NAME, which
# holds its status; a service without that file is not installed.
function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [String] $Name)
    $state = if ($env:STUBS_STATE) { $env:STUBS_STATE } else { Join-Path ($env:TMPDIR ?? '/tmp') 'stubs-state' }
    $service = Join-Path $state 'services' $Name
    if (-not (Test-Path -LiteralPath $service)) {
        Write-Error "Cannot find any service with service name '$Name'." -Category ObjectNotFound
        return
    }
    [PSCustomObject]@{ Name = $Name; Status = (Get-Content -LiteralPath $service -Raw).Trim() }
}
