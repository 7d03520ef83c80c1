# Stand-in for Windows' ScheduledTasks module: the cmdlets UserSessionInterface.RunAsUser's script
# calls. A task is kept in $env:STANDIN_ROOT/tasks/NAME.json; starting it runs its .exe under mono
# as the current user, its output in NAME.out and NAME.err, and it is Running while that process lives.
$tasks = "$env:STANDIN_ROOT/tasks"

function New-ScheduledTaskAction
{
    param([string] $Execute, [string] $Argument)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument }
}

function New-ScheduledTaskSettingsSet
{
    param([switch] $Hidden, [switch] $DontStopIfGoingOnBatteries, [switch] $AllowStartIfOnBatteries)
    [pscustomobject]@{ Hidden = [bool]$Hidden; StopIfGoingOnBatteries = -not $DontStopIfGoingOnBatteries; DisallowStartIfOnBatteries = -not $AllowStartIfOnBatteries }
}

function New-ScheduledTask
{
    param($Action, $Settings)
    [pscustomobject]@{ Actions = @($Action); Settings = $Settings }
}

# -Force is accepted: a task of the same name is always replaced.
function Register-ScheduledTask
{
    param([string] $TaskName, $InputObject, [string] $User, [switch] $Force)
    New-Item -ItemType Directory -Force $tasks | Out-Null
    [pscustomobject]@{ TaskName = $TaskName; User = $User; Actions = $InputObject.Actions; Settings = $InputObject.Settings; ProcessId = 0 } | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath "$tasks/$TaskName.json"
    Get-ScheduledTask $TaskName
}

function Get-ScheduledTask
{
    param([string] $TaskName)
    $file = "$tasks/$TaskName.json"
    if (-not (Test-Path -LiteralPath $file))
    {
        Write-Error -Category ObjectNotFound "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'. Verify the value of the property and retry."
        return
    }
    $task = Get-Content -Raw -LiteralPath $file | ConvertFrom-Json
    $running = $task.ProcessId -and (Get-Process -Id $task.ProcessId -ErrorAction Ignore)
    $task | Add-Member -PassThru State $(if ($running) { 'Running' } else { 'Ready' })
}

# Runs the first action without waiting for it, and records its process id.
function Start-ScheduledTask
{
    param([Parameter(ValueFromPipeline)] $InputObject)
    process
    {
        $file = "$tasks/$($InputObject.TaskName).json"
        $task = Get-Content -Raw -LiteralPath $file | ConvertFrom-Json
        $action = @($task.Actions)[0]
        $output = "$tasks/$($task.TaskName)"
        $task.ProcessId = (Start-Process mono "`"$($action.Execute)`" $($action.Arguments)" -RedirectStandardOutput "$output.out" -RedirectStandardError "$output.err" -PassThru).Id
        $task | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $file
    }
}

function Unregister-ScheduledTask
{
    [CmdletBinding(SupportsShouldProcess)]
    param([string] $TaskName)
    Get-ScheduledTask $TaskName | ForEach-Object { Remove-Item -LiteralPath "$tasks/$TaskName.json" }
}

Export-ModuleMember -Function New-ScheduledTaskAction, New-ScheduledTaskSettingsSet, New-ScheduledTask, Register-ScheduledTask, Get-ScheduledTask, Start-ScheduledTask, Unregister-ScheduledTask
