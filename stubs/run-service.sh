#!/usr/bin/env bash
# Starts ZALDETIXService.exe -d against the stand-ins of stubs/ on 127.0.0.1: the stand-in MPGW (CSTA and General SOAP,
# event channel, App Gateway REST; its console is the FIFO $MONO_REGISTRY_PATH/mpgw.console), slapd as Active Directory,
# and a self-signed CN=localhost certificate in Mono's machine store for the Lync platform (UCMA stand-in).
# Settings are written to HKLM\Software\Belverex\ZALDETIX under $MONO_REGISTRY_PATH the first time.
# Build first: dotnet build ZALDETIX.sln
set -e
here=$(cd "$(dirname "$0")" && pwd); root=$(dirname "$here")
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/.registry}
port=${ZALDETIX_PORT:-5310}; mpgw=${MPGW_PORT:-18080}; ldap=${LDAP_PORT:-3389}
bin=$root/002_ZALDETIXService/bin/Debug/net48
values=$MONO_REGISTRY_PATH/LocalMachine/software/belverex/zaldetix/values.xml
if [ ! -f "$values" ]; then
  mkdir -p "$(dirname "$values")"
  cat > "$values" <<EOF
<values>
<value name="ZALDETIXEndpointPort" type="int">$port</value>
<value name="LoggingPath" type="string">$MONO_REGISTRY_PATH/Logging</value>
<value name="StatusplanUrl" type="string">http://127.0.0.1:$mpgw/MPGateway/services/</value>
<value name="StatusplanSettings" type="string">user id=zaldetix;password=zaldetix-secret</value>
<value name="AppGatewayUrl" type="string">http://127.0.0.1:$mpgw/appgateway/</value>
<value name="AppGatewayPollDelay" type="int">${POLL_DELAY:-300}</value>
<value name="LyncEnabled" type="int">1</value>
<value name="LyncPort" type="int">${LYNC_PORT:-6310}</value>
<value name="LyncGRUU" type="string">sip:zaldetix@zaldetix.local;gruu;opaque=srvr:zaldetix</value>
<value name="LyncSipRegisterChangeProfileId" type="int">70</value>
<value name="ActiveDirectoryDomain" type="string">server=127.0.0.1:$ldap/dc=zaldetix,dc=local;user id=cn=admin,dc=zaldetix,dc=local;password=zaldetix-ldap</value>
<value name="ActiveDirectoryOU" type="string-array">
<string>OU=Sales,DC=zaldetix,DC=local</string>
<string>OU=Support,DC=zaldetix,DC=local</string>
</value>
</values>
EOF
fi
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
console=$MONO_REGISTRY_PATH/mpgw.console
rm -f "$console"; mkfifo "$console"; exec 3<>"$console"
mono "$here/MPGW/bin/Debug/net48/MPGWStandIn.exe" "$here/MPGW/mpgw-data.xml" "$mpgw" <&3 &
pids+=($!)
mono "$bin/ZALDETIXService.exe" -d
