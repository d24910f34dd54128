#!/bin/bash
# Starts the stand-ins, builds the program and its tests, and runs the tests under Mono (in Xvfb
# when there is no display).
set -e
RAIZ="$(cd "$(dirname "$0")/.." && pwd)"
bash "$RAIZ/stubs/servicios.sh"
dotnet build -nologo -v q "$RAIZ/tests"
PANTALLA=()
if [ -z "$DISPLAY" ]; then
    PANTALLA=(xvfb-run -a -s "-screen 0 1280x1024x24")
fi
mkdir -p "$HOME/Desktop"
PAQUETES="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
rm -f /tmp/resultados-pruebas.xml
set +e
"${PANTALLA[@]}" mono "$PAQUETES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$RAIZ/tests/bin/Debug/net48/EnvioCorreos_ProfFaltanCalifs.Tests.dll" -xml /tmp/resultados-pruebas.xml
RESULTADO=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('/tmp/resultados-pruebas.xml').getroot().find('assembly')
print('%s passed, %s failed' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors'))))
PY
exit $RESULTADO
