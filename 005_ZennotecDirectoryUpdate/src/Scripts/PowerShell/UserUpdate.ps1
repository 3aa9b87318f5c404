# Runs after Directory Update has saved a user's changes (userInformationTab/powerShell).
# Directory Update passes the changed object's distinguished name and type, and with
# includeCredentials the service account's user name and password. Put the follow-up work of
# your site below (provisioning, a sync trigger, ...); as shipped it records each call in
# UserUpdate.log in the audit log folder.
param(
    [Parameter(Mandatory = $true)][string]$ObjectId,
    [Parameter(Mandatory = $true)][string]$ObjectType,
    [string]$UserName,
    [string]$Password
)
$log = Join-Path '/var/lib/zennotec/logs' 'UserUpdate.log'
Add-Content -Path $log -Value ("{0}`t{1}`t{2}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $ObjectType, $ObjectId)
