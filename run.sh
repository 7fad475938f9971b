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
dotnet build "$here/001_BackendEngine/Backend.Engine.csproj" -c Release -o "$out/bin" -v q -nologo
mkdir -p "$out/Apps/$app"
if [ ! -f "$out/Apps/$app/app.db" ]; then
  python3 -c 'import sqlite3, sys; db = sqlite3.connect(sys.argv[1]); db.executescript(open(sys.argv[2]).read()); db.close()' \
    "$out/Apps/$app/app.db" "$here/Apps/$app/seed.sql"
fi
printf '{\n    "defaultApp": "%s"\n}\n' "$app" > "$out/Apps/config.json"
export APP_PATH="$out/Apps/$app"
if [ "$app" = Cloud ]; then
  # Entra ID sign-in: the AzureAd section, unless set already.
  export AzureAd__Instance=${AzureAd__Instance:-https://127.0.0.1:5050/}
  export AzureAd__TenantId=${AzureAd__TenantId:-stand-in}
  export AzureAd__ClientId=${AzureAd__ClientId:-cloud-app}
fi
cd "$out/bin"
exec dotnet Backend.Engine.dll
