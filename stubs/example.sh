#!/usr/bin/env bash
# Runs the updater's UpdateVersion job on a front-end or back-end example, with the stand-ins from stubs/:
# the IIS state file, a local NuGet feed holding Demo.<App> 1.1.0 (and Demo.Conf.Database 1.1.0 for the back end),
# the SQL Server stand-in's server folder sql/ (back end), and the status endpoint stand-in.
# Usage: stubs/example.sh [Start|Commit|Rollback] [example folder] [Frontend|Backend]. The folder is set up on the
# first call and kept, so that Start, then Commit or Rollback, each a separate run, act on the same installation.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
operation=${1:-Start}
app=${3:-Frontend}
ex=${2:-/tmp/obrivia-example}
[ "$app" = Backend ] && context=1 companion=Frontend || context=0 companion=Backend
if [ ! -d "$ex" ]; then
  mkdir -p "$ex/site/$app/conf" "$ex/site/$app/updater" "$ex/feed" "$ex/run" "$ex/sql"
  echo '<h1>1.0.0</h1>' > "$ex/site/$app/index.html"
  db="Data Source=$ex/sql;Integrated Security=True;Initial Catalog"
  [ "$app" = Backend ] && settings="{ \"FrontendEndpoint\": \"http://localhost:8080/Demo.Frontend\", \"ProjectName\": \"Demo\",
  \"ConnectionStrings\": { \"ConfConnectionString\": \"$db=Demo\", \"DataConnectionString\": \"$db=Demo_Data\" } }" ||
    settings='{ "BackendEndpoint": "http://localhost:8080/Demo.Backend" }'
  echo "$settings" > "$ex/site/$app/conf/appsettings.json"
  cat > "$ex/iis.json" <<JSON
{ "Sites": [ { "Id": 1, "Name": "Obrivia", "Bindings": [ { "Protocol": "http", "BindingInformation": "*:8080:" } ],
    "Applications": [ { "Path": "/Demo.$app", "ApplicationPoolName": "Demo.$app",
                        "VirtualDirectories": [ { "Path": "/", "PhysicalPath": "$ex/site/$app" } ] } ] } ],
  "ApplicationPools": [ { "Name": "Demo.$app", "State": "Started" } ] }
JSON
  python3 - "$ex" "$app" <<'PY'
import io, sqlite3, sys, zipfile
ex, app = sys.argv[1:]
def nupkg(id, files):
    with zipfile.ZipFile(f'{ex}/feed/{id}.1.1.0.nupkg', 'w') as z:
        z.writestr(f'{id}.nuspec', '<?xml version="1.0"?><package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd"><metadata>'
                   f'<id>{id}</id><version>1.1.0</version><authors>Obrivia</authors><description>{id}</description></metadata></package>')
        z.writestr('tools/install.map.json', '{ "Install": [ { "Source": "content", "Target": "" } ] }')
        for name, content in files.items():
            z.writestr('content/' + name, content)
def dacpac(pre, post):
    data = io.BytesIO()
    with zipfile.ZipFile(data, 'w') as z:
        z.writestr('model.xml', '<DataSchemaModel />'); z.writestr('predeploy.sql', pre); z.writestr('postdeploy.sql', post)
    return data.getvalue()
nupkg(f'Demo.{app}', {'index.html': '<h1>1.1.0</h1>', 'conf/appsettings.json': '{ "BackendEndpoint": "" }'})
if app == 'Backend':
    nupkg('Demo.Conf.Database', {'Demo.dacpac': dacpac('CREATE TABLE DeployLog (Version TEXT);', "INSERT INTO DeployLog VALUES ('$(CurrentDacVersion)');"),
                                 'Demo_Data.dacpac': dacpac('ALTER TABLE Items ADD COLUMN Price REAL;', 'UPDATE Items SET Price = 1.5;')})
    # The SQL Server stand-in's catalog and databases (README, stubs/SqlServer).
    master = sqlite3.connect(f'{ex}/sql/master.mdf')
    master.execute('CREATE TABLE databases (name TEXT NOT NULL UNIQUE COLLATE NOCASE, data_file TEXT NOT NULL, data_name TEXT NOT NULL, log_file TEXT NOT NULL, log_name TEXT NOT NULL)')
    for name, script in [('Demo', """CREATE TABLE DbConnectionStrings (ConnStringId TEXT, DacPacName TEXT, Active bit, UpdateDataModel bit);
            INSERT INTO DbConnectionStrings VALUES ('ConfConnectionString', 'Demo', 1, 1), ('DataConnectionString', 'Demo_Data', 1, 1);
            CREATE TABLE Versions (VersionNumber TEXT PRIMARY KEY, VersionStatus INT, flxUpdatedDate TEXT);
            INSERT INTO Versions VALUES ('1.0.0', 1, NULL), ('1.1.0', 2, NULL);"""),
                         ('Demo_Data', "CREATE TABLE Items (Name TEXT); INSERT INTO Items VALUES ('apple');")]:
        master.execute('INSERT INTO databases VALUES (?, ?, ?, ?, ?)', (name, f'{ex}/sql/{name}.mdf', name, f'{ex}/sql/{name}_log.ldf', name + '_log'))
        sqlite3.connect(f'{ex}/sql/{name}.mdf').executescript(script)
    master.commit()
PY
  cat > "$ex/request.json" <<JSON
{ "Callback": { "Endpoint": "http://127.0.0.1:5080/status", "Headers": { ".AspNet.SharedCookie": "example-session" } },
  "CallingApp": { "Protocol": "http", "PhysicalPath": "$ex/site/$app", "Context": $context, "Hosting": 0,
                  "IIS": { "InstanceId": 1, "PoolName": "Demo.$app", "VirtualPath": "/Demo.$app" } },
  "CompanionApp": { "Protocol": "http", "PhysicalPath": "$ex/site/$companion", "Context": $((1 - context)), "Hosting": 0,
                    "IIS": { "InstanceId": 1, "PoolName": "Demo.$companion", "VirtualPath": "/Demo.$companion" } },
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
