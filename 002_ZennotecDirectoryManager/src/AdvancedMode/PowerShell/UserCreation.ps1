# Runs after the Directory Manager has created a user or contact (userCreation/powerShell).
# It is given the object's distinguished name and type, and with includeCredentials the service
# account's user name and password. Put your site's follow-up work below; as shipped it records
# each call in powershell.log in the audit log folder.
param(
    [Parameter(Mandatory = $true)][string]$ObjectId,
    [Parameter(Mandatory = $true)][string]$ObjectType,
    [string]$UserName,
    [string]$Password
)
$log = Join-Path '/var/lib/zennotec/logs' 'powershell.log'
Add-Content -Path $log -Value ("{0}`tUserCreation`t{1}`t{2}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $ObjectType, $ObjectId)
