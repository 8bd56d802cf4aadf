# Applies a prepared in-place update with Windows PowerShell 5.1.
# IncrementalUpdate.HelperAsync puts four lines in front of this file:
#   $planPath  the apply-plan.json it saved (an IncrementalPlan), in this run's own folder
#   $planHash  the SHA-256 of that file, so a plan changed after it was written is refused
#   $parentId  the program's process ID; nothing is replaced until that process has exited
#   $restart   the executable to start when the update is done ('' for none)
# The outcome goes to result.json beside the plan, which IncrementalUpdate.ReadOutcomeAsync reads on
# the next start: status 'passed' or 'failed', the error, and the files that could not be restored.
$ErrorActionPreference = 'Stop'
$folder = Split-Path -Parent $planPath
$backupFolder = Join-Path $folder 'backup'
$applied = New-Object System.Collections.Generic.List[object]
$rollbackErrors = New-Object System.Collections.Generic.List[string]
$status = 'passed'
$errorText = ''

function Get-Sha256([string]$path) { (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash }

while (Get-Process -Id $parentId -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 400 }

try {
    if ((Get-Sha256 $planPath) -ne $planHash) { throw '更新计划已被改动，已停止更新。' }
    $plan = [System.IO.File]::ReadAllText($planPath, [System.Text.Encoding]::UTF8) | ConvertFrom-Json
    $root = [System.IO.Path]::GetFullPath([string]$plan.Directory).TrimEnd('\') + '\'
    # Every staged file is checked before the first one is replaced, so a bad download leaves the
    # installed version untouched.
    $steps = New-Object System.Collections.Generic.List[object]
    foreach ($change in $plan.Changes) {
        $target = [System.IO.Path]::GetFullPath([System.IO.Path]::Combine($root, ([string]$change.File.Path).Replace('/', '\')))
        if (-not $target.StartsWith($root, [System.StringComparison]::OrdinalIgnoreCase)) { throw '更新文件位置无效，已停止更新。' }
        $blob = [string]$change.Download
        if (-not [System.IO.File]::Exists($blob) -or (New-Object System.IO.FileInfo $blob).Length -ne [long]$change.File.Bytes -or (Get-Sha256 $blob) -ne [string]$change.File.Sha256) { throw '更新内容未通过校验，原版本已保留。' }
        $steps.Add(@{ Target = $target; Blob = $blob; Sha256 = [string]$change.File.Sha256 })
    }
    [void][System.IO.Directory]::CreateDirectory($backupFolder)
    $index = 0
    foreach ($step in $steps) {
        # The entry is recorded before the file is touched, so a failure half way is rolled back too.
        $entry = @{ Target = $step.Target; Backup = $null; Written = $false }
        $applied.Add($entry)
        if ([System.IO.File]::Exists($step.Target)) {
            $backup = Join-Path $backupFolder ([string]$index)
            [System.IO.File]::Move($step.Target, $backup)
            $entry.Backup = $backup
        }
        $index++
        [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($step.Target))
        $entry.Written = $true
        [System.IO.File]::Copy($step.Blob, $step.Target)
        if ((Get-Sha256 $step.Target) -ne $step.Sha256) { throw '更新内容没有完整写入。' }
    }
}
catch {
    $status = 'failed'
    $exception = $_.Exception
    while ($exception.InnerException) { $exception = $exception.InnerException }
    $errorText = $exception.Message
    # The replaced files are put back in reverse order; whatever cannot be restored is reported.
    for ($i = $applied.Count - 1; $i -ge 0; $i--) {
        $entry = $applied[$i]
        try {
            if ($entry.Written -and [System.IO.File]::Exists($entry.Target)) { [System.IO.File]::Delete($entry.Target) }
            if ($entry.Backup) { [System.IO.File]::Move($entry.Backup, $entry.Target) }
        }
        catch { $rollbackErrors.Add($entry.Target + ': ' + $_.Exception.Message) }
    }
}

if ($status -eq 'passed') { Remove-Item -LiteralPath $backupFolder -Recurse -Force -ErrorAction SilentlyContinue }
# The result is written to a temporary file and moved into place, so the program never reads half
# of it; without result.json the program reports the update as unfinished.
try {
    $resultPath = Join-Path $folder 'result.json'
    $json = @{ status = $status; error = $errorText; rollbackErrors = [string[]]$rollbackErrors.ToArray() } | ConvertTo-Json
    [System.IO.File]::WriteAllText($resultPath + '.tmp', $json, (New-Object System.Text.UTF8Encoding $false))
    [System.IO.File]::Move($resultPath + '.tmp', $resultPath)
}
catch { }
if ($restart -and [System.IO.File]::Exists($restart)) { Start-Process -FilePath $restart -WorkingDirectory (Split-Path -Parent $restart) }
