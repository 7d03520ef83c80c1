# Stand-in for Windows' Storage module: Get-PhysicalDisk and Get-StorageReliabilityCounter answer
# from the MSFT_PhysicalDisk and MSFT_StorageReliabilityCounter instances of the namespace
# root\Microsoft\Windows\Storage in $env:STANDIN_ROOT/wmi.xml.

# The instances of a class as objects with typed values (type "uint16", "uint16[]", default string).
function Get-StorageInstance($Class)
{
    $xml = [xml](Get-Content -Raw "$env:STANDIN_ROOT/wmi.xml")
    $types = @{ boolean = 'Boolean'; uint8 = 'Byte'; uint16 = 'UInt16'; uint32 = 'UInt32'; uint64 = 'UInt64'; sint16 = 'Int16'; sint32 = 'Int32'; sint64 = 'Int64'; string = 'String' }
    $namespace = $xml.wmi.namespace | Where-Object name -eq 'root\Microsoft\Windows\Storage'
    foreach ($instance in ($namespace.class | Where-Object name -eq $Class).instance)
    {
        $object = [ordered]@{}
        foreach ($property in $instance.SelectNodes('property'))
        {
            $kind = $property.GetAttribute('type') -replace '^$', 'string'
            $type = [type]('System.' + $types[$kind.TrimEnd('[]')])
            if ($kind.EndsWith('[]'))
            {
                $object[$property.name] = @($property.SelectNodes('value') | ForEach-Object { [Convert]::ChangeType($_.InnerText, $type) }) -as $type.MakeArrayType()
            }
            else
            {
                $object[$property.name] = [Convert]::ChangeType($property.InnerText, $type)
            }
        }
        [pscustomobject]$object
    }
}

function Get-PhysicalDisk
{
    Get-StorageInstance MSFT_PhysicalDisk
}

# Each disk from the pipeline gives the counter with its DeviceId; a disk without one is an error.
function Get-StorageReliabilityCounter
{
    param([Parameter(ValueFromPipeline)] $PhysicalDisk)
    begin
    {
        $counters = @(Get-StorageInstance MSFT_StorageReliabilityCounter)
    }
    process
    {
        $counter = $counters | Where-Object DeviceId -eq $PhysicalDisk.DeviceId
        if ($counter)
        {
            $counter
        }
        else
        {
            Write-Error -Category ObjectNotFound "No MSFT_StorageReliabilityCounter objects found with property 'DeviceId' equal to '$($PhysicalDisk.DeviceId)'. Verify the value of the property and retry."
        }
    }
}

Export-ModuleMember -Function Get-PhysicalDisk, Get-StorageReliabilityCounter
