#!/usr/bin/env bash
# Builds the program and starts one app in production mode:
#   bash run.sh FireDamperCentral|Factory|Cloud
# The app folder is laid out as out/Apps/<App> (app.db from Apps/<App>/seed.sql on the first
# start), beside out/bin, where LoadConfig looks for it.
set -e
app=${1:?usage: bash run.sh FireDamperCentral|Factory|Cloud}
here=$(cd "$(dirname "$0")" && pwd)
out=${OUT_DIR:-$here/out}
[ -f "$here/Apps/$app/seed.sql" ] || { echo "no app named $app" >&2; exit 2; }
dotnet build "$here/Backend.Engine/Backend.Engine.csproj" -c Release -o "$out/bin" -v q -nologo
mkdir -p "$out/Apps/$app"
if [ ! -f "$out/Apps/$app/app.db" ]; then
  python3 -c 'import sqlite3, sys; db = sqlite3.connect(sys.argv[1]); db.executescript(open(sys.argv[2]).read()); db.close()' \
    "$out/Apps/$app/app.db" "$here/Apps/$app/seed.sql"
fi
printf '{\n    "defaultApp": "%s"\n}\n' "$app" > "$out/Apps/config.json"
export APP_PATH="$out/Apps/$app"
if [ ! -e /dev/ttyAMA4 ]; then
  # No board here: the stand-in board (GPIO) and the stand-in RS-485 device serve, unless set.
  export HARDWARE_STANDIN=${HARDWARE_STANDIN:-1}
  if [ -z "${MODBUS_RTU_PORT:-}" ]; then
    export MODBUS_RTU_PORT="$out/ttyRTU"
    [ -f "$out/rtu-registers.json" ] || echo '{"42": 107, "43": 2150}' > "$out/rtu-registers.json"
    python3 "$here/stubs/ModbusRtuDevice/rtu_device.py" "$MODBUS_RTU_PORT" "$out/rtu-registers.json" &
    while [ ! -e "$MODBUS_RTU_PORT" ]; do sleep 0.1; done
  fi
fi
if [ "$app" = Cloud ] && [ -z "${AzureAd__Instance:-}" ]; then
  # Entra ID sign-in: unless the AzureAd section is set, the stand-in OpenID Connect provider on
  # 127.0.0.1:5050, whose certificate the program trusts through SSL_CERT_FILE.
  dotnet build "$here/stubs/EntraStandIn/EntraStandIn.csproj" -c Release -o "$out/entra-bin" -v q -nologo
  dotnet "$out/entra-bin/EntraStandIn.dll" 5050 "$out/entra" > "$out/entra.log" 2>&1 &
  while [ ! -f "$out/entra/standin.crt" ]; do sleep 0.1; done
  export AzureAd__Instance=https://127.0.0.1:5050/ AzureAd__TenantId=stand-in AzureAd__ClientId=cloud-app
  export SSL_CERT_FILE="$out/entra/standin.crt"
fi
cd "$out/bin"
if [ "${HARDWARE_STANDIN:-}" = 1 ]; then
  # Not on the device: sudo, reboot, the system scripts and the fixed system paths are stand-ins
  # in a private mount namespace (stubs/System), with out/ seen as /opt/Backend.
  exec "$here/stubs/System/isolate.sh" "$out" "$out/system" dotnet Backend.Engine.dll
fi
exec dotnet Backend.Engine.dll
