# Stand-in for Windows' NetSecurity module (Windows Firewall rules and profiles), for running
# FirewallStore.ps1 off Windows. Found through PSModulePath. Only the cmdlets and parameters that
# script calls exist. Rules and profiles live in the JSON file named by QUALARIX_NETSECURITY_FILE
# (created on the first write):
#   {"rules":[{"name","displayName","description","group","enabled":"True","direction","action",
#     "profile","program","package","service","protocol","localPort":[],"remotePort":[],
#     "localAddress":[],"remoteAddress":[],"policyStoreSource","policyStoreSourceType"}],
#    "profiles":[{"name","enabled","defaultInboundAction","defaultOutboundAction",
#     "allowLocalFirewallRules","policyOutboundAction"}]}
# Rules written here go to the PersistentStore with source type Local. The ActiveStore also holds
# rules seeded in the file under another source type (GroupPolicy, MDM ...), read-only here. A
# profile's effective outbound action is its policyOutboundAction where one is seeded, else the
# local value, else Windows' default (Allow).

$ErrorActionPreference = 'Stop'

function Read-Store {
    $path = $env:QUALARIX_NETSECURITY_FILE
    if (-not $path) { throw 'QUALARIX_NETSECURITY_FILE does not name the firewall store file.' }
    $store = if (Test-Path -LiteralPath $path) { Get-Content -LiteralPath $path -Raw | ConvertFrom-Json -AsHashtable } else { @{} }
    if (-not $store.rules) { $store.rules = @() }
    $store.rules = [Collections.Generic.List[object]]@($store.rules)
    # Windows always has these three profiles, in this order, NotConfigured where nothing was set.
    $store.profiles = @(foreach ($name in 'Domain', 'Private', 'Public') {
        $seeded = @($store.profiles) | Where-Object { $_ -and $_.name -eq $name }
        if ($seeded) { $seeded } else {
            [ordered]@{ name = $name; enabled = 'NotConfigured'; defaultInboundAction = 'NotConfigured'
                defaultOutboundAction = 'NotConfigured'; allowLocalFirewallRules = 'NotConfigured' }
        }
    })
    $store
}

function Write-Store($store) {
    $path = $env:QUALARIX_NETSECURITY_FILE
    $temporary = "$path.tmp"
    Set-Content -LiteralPath $temporary -Value (ConvertTo-Json -InputObject $store -Depth 5) -Encoding utf8NoBOM
    Move-Item -LiteralPath $temporary -Destination $path -Force
}

function Test-Local($rule) { -not $rule.policyStoreSourceType -or $rule.policyStoreSourceType -eq 'Local' }

function Select-Rules($store, [string]$PolicyStore) {
    switch ($PolicyStore) {
        'ActiveStore' { $store.rules }
        'PersistentStore' { $store.rules | Where-Object { Test-Local $_ } }
        default { throw "The policy store '$PolicyStore' is not known here." }
    }
}

function Find-LocalRule($store, [string]$Name) {
    $rule = $store.rules | Where-Object { (Test-Local $_) -and $_.name -eq $Name }
    if (-not $rule) { throw "No MSFT_NetFirewallRule objects found with property 'Name' equal to '$Name'." }
    $rule
}

function Assert-Writable([string]$PolicyStore) {
    if ($PolicyStore -ne 'PersistentStore') { throw "Only the PersistentStore can be written here, not '$PolicyStore'." }
}

# Profile flags print like the Windows enum: "Any", or names in Domain, Private, Public order.
function Format-Profile([string]$Profile) {
    $names = $Profile -split ',' | ForEach-Object { $_.Trim() }
    foreach ($name in $names) {
        if ($name -notin 'Any', 'Domain', 'Private', 'Public') { throw "Cannot convert value '$Profile' to type Profile." }
    }
    if ($names -contains 'Any') { return 'Any' }
    (@('Domain', 'Private', 'Public') | Where-Object { $names -contains $_ }) -join ', '
}

# Fills rule fields from bound parameters; ports need TCP or UDP, as on Windows.
function Set-RuleFields($rule, $bound) {
    $map = @{ NewDisplayName = 'displayName'; DisplayName = 'displayName'; Direction = 'direction'; Action = 'action'
        Protocol = 'protocol'; Program = 'program'; Package = 'package'; Service = 'service'; Enabled = 'enabled'
        LocalPort = 'localPort'; RemotePort = 'remotePort'; LocalAddress = 'localAddress'; RemoteAddress = 'remoteAddress' }
    foreach ($key in $map.Keys) {
        if ($bound.ContainsKey($key)) { $rule[$map[$key]] = $bound[$key] }
    }
    if ($bound.ContainsKey('Profile')) { $rule.profile = Format-Profile $bound.Profile }
    if ($rule.protocol -notin 'TCP', 'UDP' -and (@($rule.localPort) + @($rule.remotePort) | Where-Object { $_ -ne 'Any' })) {
        throw 'The port keyword and port numbers are only valid with the TCP or UDP protocol.'
    }
}

function Get-NetFirewallRule {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($rule in Select-Rules (Read-Store) $PolicyStore) {
        [pscustomobject]@{
            Name = $rule.name; DisplayName = $rule.displayName; Description = $rule.description; Group = $rule.group
            Enabled = $rule.enabled; Direction = $rule.direction; Action = $rule.action; Profile = $rule.profile
            PolicyStoreSource = if (Test-Local $rule) { 'PersistentStore' } else { $rule.policyStoreSource }
            PolicyStoreSourceType = if (Test-Local $rule) { 'Local' } else { $rule.policyStoreSourceType }
            InstanceID = $rule.name
        }
    }
}

function Get-NetFirewallApplicationFilter {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($rule in Select-Rules (Read-Store) $PolicyStore) {
        [pscustomobject]@{ InstanceID = $rule.name; Program = $rule.program; Package = $rule.package }
    }
}

function Get-NetFirewallServiceFilter {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($rule in Select-Rules (Read-Store) $PolicyStore) {
        [pscustomobject]@{ InstanceID = $rule.name; Service = $rule.service }
    }
}

function Get-NetFirewallPortFilter {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($rule in Select-Rules (Read-Store) $PolicyStore) {
        [pscustomobject]@{ InstanceID = $rule.name; Protocol = $rule.protocol; LocalPort = $rule.localPort; RemotePort = $rule.remotePort }
    }
}

function Get-NetFirewallAddressFilter {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($rule in Select-Rules (Read-Store) $PolicyStore) {
        [pscustomobject]@{ InstanceID = $rule.name; LocalAddress = $rule.localAddress; RemoteAddress = $rule.remoteAddress }
    }
}

function New-NetFirewallRule {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$DisplayName, [string]$PolicyStore = 'PersistentStore',
        [ValidateSet('Inbound', 'Outbound')][string]$Direction = 'Inbound', [ValidateSet('Allow', 'Block')][string]$Action = 'Allow',
        [string]$Profile = 'Any', [string]$Protocol = 'Any', [string]$Program = 'Any', [string]$Package = '', [string]$Service = 'Any',
        [string[]]$LocalPort = @('Any'), [string[]]$RemotePort = @('Any'), [string[]]$LocalAddress = @('Any'),
        [string[]]$RemoteAddress = @('Any'), [ValidateSet('True', 'False')][string]$Enabled = 'True')
    Assert-Writable $PolicyStore
    $store = Read-Store
    if ($store.rules | Where-Object { (Test-Local $_) -and $_.name -eq $Name }) {
        throw "Cannot create a file when that file already exists: a rule named '$Name' is in the PersistentStore."
    }
    $rule = [ordered]@{ name = $Name; description = ''; group = ''; profile = 'Any'
        policyStoreSource = 'PersistentStore'; policyStoreSourceType = 'Local' }
    $bound = @{ DisplayName = $DisplayName; Direction = $Direction; Action = $Action; Profile = $Profile; Protocol = $Protocol
        Program = $Program; Package = $Package; Service = $Service; LocalPort = $LocalPort; RemotePort = $RemotePort
        LocalAddress = $LocalAddress; RemoteAddress = $RemoteAddress; Enabled = $Enabled }
    Set-RuleFields $rule $bound
    $store.rules.Add($rule)
    Write-Store $store
    [pscustomobject]@{ Name = $Name; DisplayName = $DisplayName }
}

function Set-NetFirewallRule {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)][string]$Name, [string]$PolicyStore = 'PersistentStore', [string]$NewDisplayName,
        [ValidateSet('Inbound', 'Outbound')][string]$Direction, [ValidateSet('Allow', 'Block')][string]$Action,
        [string]$Profile, [string]$Protocol, [string]$Program, [string]$Package, [string]$Service,
        [string[]]$LocalPort, [string[]]$RemotePort, [string[]]$LocalAddress, [string[]]$RemoteAddress,
        [ValidateSet('True', 'False')][string]$Enabled)
    Assert-Writable $PolicyStore
    $store = Read-Store
    $rule = Find-LocalRule $store $Name
    Set-RuleFields $rule $PSBoundParameters
    Write-Store $store
}

function Remove-NetFirewallRule {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Name, [string]$PolicyStore = 'PersistentStore')
    Assert-Writable $PolicyStore
    $store = Read-Store
    [void]$store.rules.Remove((Find-LocalRule $store $Name))
    Write-Store $store
}

function Get-NetFirewallProfile {
    [CmdletBinding()]
    param([switch]$All, [string]$PolicyStore = 'PersistentStore')
    foreach ($profileData in (Read-Store).profiles) {
        $local = [pscustomobject]@{ Name = $profileData.name; Enabled = $profileData.enabled
            DefaultInboundAction = $profileData.defaultInboundAction; DefaultOutboundAction = $profileData.defaultOutboundAction
            AllowLocalFirewallRules = $profileData.allowLocalFirewallRules }
        switch ($PolicyStore) {
            'PersistentStore' { $local }
            'ActiveStore' {
                # Effective values: policy first, then the local setting, then Windows' defaults.
                $outbound = @($profileData.policyOutboundAction, $local.DefaultOutboundAction, 'Allow') |
                    Where-Object { $_ -and $_ -ne 'NotConfigured' } | Select-Object -First 1
                [pscustomobject]@{ Name = $local.Name
                    Enabled = if ($local.Enabled -eq 'NotConfigured') { 'True' } else { $local.Enabled }
                    DefaultInboundAction = if ($local.DefaultInboundAction -eq 'NotConfigured') { 'Block' } else { $local.DefaultInboundAction }
                    DefaultOutboundAction = $outbound
                    AllowLocalFirewallRules = if ($local.AllowLocalFirewallRules -eq 'NotConfigured') { 'True' } else { $local.AllowLocalFirewallRules } }
            }
            default { throw "The policy store '$PolicyStore' is not known here." }
        }
    }
}

function Set-NetFirewallProfile {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string[]]$Name, [string]$PolicyStore = 'PersistentStore',
        [ValidateSet('Allow', 'Block', 'NotConfigured')][string]$DefaultOutboundAction)
    Assert-Writable $PolicyStore
    $store = Read-Store
    foreach ($profileName in $Name) {
        $profileData = $store.profiles | Where-Object { $_.name -eq $profileName }
        if (-not $profileData) { throw "No MSFT_NetFirewallProfile objects found with property 'Name' equal to '$profileName'." }
        if ($PSBoundParameters.ContainsKey('DefaultOutboundAction')) { $profileData.defaultOutboundAction = $DefaultOutboundAction }
    }
    Write-Store $store
}

Export-ModuleMember -Function Get-NetFirewallRule, Get-NetFirewallApplicationFilter, Get-NetFirewallServiceFilter,
    Get-NetFirewallPortFilter, Get-NetFirewallAddressFilter, New-NetFirewallRule, Set-NetFirewallRule,
    Remove-NetFirewallRule, Get-NetFirewallProfile, Set-NetFirewallProfile
