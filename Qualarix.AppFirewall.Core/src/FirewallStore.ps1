# Runs FirewallStore's requests (Qualarix.AppFirewall.Core) against Windows Firewall with the
# NetSecurity cmdlets. Written for Windows PowerShell 5.1, so nothing newer is used.
# stdin (UTF-8 JSON):  {"changes":[{"id","create","edit","enabledOnly"}],"profiles":[{"name","outbound"}]}
# stdout (UTF-8 JSON): {"rules":[...],"profiles":[...]} read after the writes.
# A refused request writes its message to stderr and exits 1; changes before it stay written.
$ErrorActionPreference = 'Stop'
try {
    Import-Module NetSecurity
    $utf8 = New-Object System.Text.UTF8Encoding $false
    $reader = New-Object System.IO.StreamReader ([Console]::OpenStandardInput()), $utf8
    $request = $reader.ReadToEnd() | ConvertFrom-Json

    foreach ($change in @($request.changes)) {
        $edit = $change.edit
        if ($null -eq $edit) {
            Remove-NetFirewallRule -Name $change.id -PolicyStore PersistentStore
            continue
        }
        $enabled = if ($edit.enabled) { 'True' } else { 'False' }
        if ($change.enabledOnly) {
            Set-NetFirewallRule -Name $change.id -PolicyStore PersistentStore -Enabled $enabled
            continue
        }
        $fields = @{
            Direction     = $edit.direction
            Action        = $edit.action
            Profile       = $edit.profile
            Protocol      = $edit.protocol
            Program       = $edit.program
            LocalPort     = [string[]]$edit.localPorts
            RemotePort    = [string[]]$edit.remotePorts
            LocalAddress  = [string[]]$edit.localAddresses
            RemoteAddress = [string[]]$edit.remoteAddresses
            Enabled       = $enabled
        }
        # An empty service means any service; a package is only ever set, never cleared.
        $fields.Service = if ($edit.service) { $edit.service } else { 'Any' }
        if ($edit.package) { $fields.Package = $edit.package }
        if ($change.create) {
            New-NetFirewallRule -Name $change.id -DisplayName $edit.name -PolicyStore PersistentStore @fields | Out-Null
        }
        else {
            # Set keeps what the edit does not carry (group, description, interfaces).
            Set-NetFirewallRule -Name $change.id -NewDisplayName $edit.name -PolicyStore PersistentStore @fields
        }
    }
    foreach ($setting in @($request.profiles)) {
        Set-NetFirewallProfile -Name $setting.name -DefaultOutboundAction $setting.outbound -PolicyStore PersistentStore
    }

    # The filters are fetched once each and joined by InstanceID; asking per rule is far slower.
    $active = @{ All = $true; PolicyStore = 'ActiveStore' }
    $applications = @{}; foreach ($filter in Get-NetFirewallApplicationFilter @active) { $applications[$filter.InstanceID] = $filter }
    $services = @{}; foreach ($filter in Get-NetFirewallServiceFilter @active) { $services[$filter.InstanceID] = $filter }
    $ports = @{}; foreach ($filter in Get-NetFirewallPortFilter @active) { $ports[$filter.InstanceID] = $filter }
    $addresses = @{}; foreach ($filter in Get-NetFirewallAddressFilter @active) { $addresses[$filter.InstanceID] = $filter }
    $rules = foreach ($rule in Get-NetFirewallRule @active) {
        $application = $applications[$rule.InstanceID]
        $port = $ports[$rule.InstanceID]
        $address = $addresses[$rule.InstanceID]
        # Enum values are turned into their names here: 5.1's ConvertTo-Json writes numbers.
        [pscustomobject]@{
            name                  = [string]$rule.Name
            displayName           = [string]$rule.DisplayName
            description           = [string]$rule.Description
            group                 = [string]$rule.Group
            program               = [string]$application.Program
            package               = [string]$application.Package
            service               = [string]$services[$rule.InstanceID].Service
            direction             = [string]$rule.Direction
            action                = [string]$rule.Action
            profile               = [string]$rule.Profile
            protocol              = [string]$port.Protocol
            localPort             = [string[]]@($port.LocalPort)
            remotePort            = [string[]]@($port.RemotePort)
            localAddress          = [string[]]@($address.LocalAddress)
            remoteAddress         = [string[]]@($address.RemoteAddress)
            enabled               = [string]$rule.Enabled -eq 'True'
            policyStoreSource     = [string]$rule.PolicyStoreSource
            policyStoreSourceType = [string]$rule.PolicyStoreSourceType
        }
    }
    # The local store holds what was set here, which may be NotConfigured; the active store the
    # effective values after policy.
    $localOutbound = @{}
    foreach ($local in Get-NetFirewallProfile -All -PolicyStore PersistentStore) {
        $localOutbound[[string]$local.Name] = [string]$local.DefaultOutboundAction
    }
    # $profile is PowerShell's own variable, hence $effective.
    $profiles = foreach ($effective in Get-NetFirewallProfile -All -PolicyStore ActiveStore) {
        [pscustomobject]@{
            name                    = [string]$effective.Name
            enabled                 = [string]$effective.Enabled
            defaultInboundAction    = [string]$effective.DefaultInboundAction
            defaultOutboundAction   = [string]$effective.DefaultOutboundAction
            allowLocalFirewallRules = [string]$effective.AllowLocalFirewallRules
            localOutboundAction     = [string]$localOutbound[[string]$effective.Name]
        }
    }

    $json = ConvertTo-Json -InputObject ([pscustomobject]@{ rules = [object[]]@($rules); profiles = [object[]]@($profiles) }) -Depth 4 -Compress
    $bytes = $utf8.GetBytes($json)
    $stdout = [Console]::OpenStandardOutput()
    $stdout.Write($bytes, 0, $bytes.Length)
    $stdout.Flush()
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
