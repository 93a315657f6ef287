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
<value name="ActiveDirectoryDomain" type="string">server=127.0.0.1:$ldap;user id=cn=admin,dc=zaldetix,dc=local;password=secret</value>
<value name="ActiveDirectoryOU" type="string-array">
<string>OU=Sales,DC=zaldetix,DC=local</string>
<string>OU=Support,DC=zaldetix,DC=local</string>
</value>
</values>
EOF
fi
store=/usr/share/.mono/certs
if ! ls "$store/MY/"*.cer >/dev/null 2>&1; then
  # Mono's X509Store(StoreLocation.LocalMachine) opens "MY", certmgr writes "My"
  openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 -keyout "$MONO_REGISTRY_PATH/lync.key" -out "$MONO_REGISTRY_PATH/lync.pem" 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:zaldetix \
    -in "$MONO_REGISTRY_PATH/lync.pem" -inkey "$MONO_REGISTRY_PATH/lync.key" -out "$MONO_REGISTRY_PATH/lync.pfx"
  certmgr -add -c -m -p zaldetix My "$MONO_REGISTRY_PATH/lync.pfx" >/dev/null
  mkdir -p "$store/MY"; cp "$store/My/"*.cer "$store/MY/"
fi
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; "$here/ldap/stop-slapd.sh" "$MONO_REGISTRY_PATH/slapd" >/dev/null 2>&1 || true' EXIT
"$here/ldap/start-slapd.sh" "$MONO_REGISTRY_PATH/slapd" "$ldap"
console=$MONO_REGISTRY_PATH/mpgw.console
rm -f "$console"; mkfifo "$console"; exec 3<>"$console"
mono "$here/MPGW/bin/Debug/net48/MPGWStandIn.exe" "$here/MPGW/mpgw-data.xml" "$mpgw" <&3 &
pids+=($!)
mono "$bin/ZALDETIXService.exe" -d
