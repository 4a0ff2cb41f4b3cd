#!/usr/bin/env bash
# Runs the updater's UpdateVersion job on a front-end example, with the stand-ins from stubs/:
# the IIS state file, a local NuGet feed holding Demo.Frontend 1.1.0, and the status endpoint stand-in.
# Usage: stubs/example.sh [Start|Commit|Rollback] [example folder]. The folder is set up on the first call
# and kept, so that Start, then Commit or Rollback, each a separate run, act on the same installation.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
operation=${1:-Start}
ex=${2:-/tmp/obrivia-example}
if [ ! -d "$ex" ]; then
  mkdir -p "$ex/site/Frontend/conf" "$ex/site/Frontend/updater" "$ex/feed" "$ex/run"
  echo '<h1>1.0.0</h1>' > "$ex/site/Frontend/index.html"
  echo '{ "BackendEndpoint": "http://localhost:8080/Demo.Backend" }' > "$ex/site/Frontend/conf/appsettings.json"
  cat > "$ex/iis.json" <<JSON
{ "Sites": [ { "Id": 1, "Name": "Obrivia", "Bindings": [ { "Protocol": "http", "BindingInformation": "*:8080:" } ],
    "Applications": [ { "Path": "/Demo.Frontend", "ApplicationPoolName": "Demo.Frontend",
                        "VirtualDirectories": [ { "Path": "/", "PhysicalPath": "$ex/site/Frontend" } ] } ] } ],
  "ApplicationPools": [ { "Name": "Demo.Frontend", "State": "Started" } ] }
JSON
  python3 - "$ex/feed/Demo.Frontend.1.1.0.nupkg" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], 'w') as z:
    z.writestr('Demo.Frontend.nuspec', '<?xml version="1.0"?><package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd"><metadata>'
               '<id>Demo.Frontend</id><version>1.1.0</version><authors>Obrivia</authors><description>Front end</description></metadata></package>')
    z.writestr('tools/install.map.json', '{ "Install": [ { "Source": "content", "Target": "" } ] }')
    z.writestr('content/index.html', '<h1>1.1.0</h1>')
    z.writestr('content/conf/appsettings.json', '{ "BackendEndpoint": "" }')
PY
  cat > "$ex/request.json" <<JSON
{ "Callback": { "Endpoint": "http://127.0.0.1:5080/status", "Headers": { ".AspNet.SharedCookie": "example-session" } },
  "CallingApp": { "Protocol": "http", "PhysicalPath": "$ex/site/Frontend", "Context": 0, "Hosting": 0,
                  "IIS": { "InstanceId": 1, "PoolName": "Demo.Frontend", "VirtualPath": "/Demo.Frontend" } },
  "CompanionApp": { "Protocol": "http", "PhysicalPath": "$ex/site/Backend", "Context": 1, "Hosting": 0,
                    "IIS": { "InstanceId": 1, "PoolName": "Demo.Backend", "VirtualPath": "/Demo.Backend" } },
  "StartedAt": "2026-12-10T10:00:00",
  "Metadata": { "PackageId": "Demo", "NugetUrl": "$ex/feed", "CurrentVersion": "1.0.0", "NewVersion": "1.1.0", "ProjectName": "Demo" } }
JSON
fi
dotnet build -v q -o "$ex/updater" "$root/src/Obrivia.Updater.csproj" > /dev/null
dotnet build -v q -o "$ex/status" "$root/stubs/StatusEndpoint/StatusEndpoint.csproj" > /dev/null
dotnet "$ex/status/StatusEndpoint.dll" http://127.0.0.1:5080/status/ &
endpoint=$!
trap 'kill $endpoint' EXIT
sleep 2
cd "$ex/run"
OBRIVIA_IIS_STATE="$ex/iis.json" dotnet "$ex/updater/Obrivia.Updater.dll" UpdateVersion "$operation" "$(base64 -w0 "$ex/request.json")" Start UPDATE_FAILED
sleep 1
