#!/usr/bin/env bash
# Starts StorageUtilSrv under Mono, with the stand-ins in stubs/ taking the place of the hosts this
# machine lacks: a scratch registry holding what an SNFS and K2 installation hold, the SNFS install
# folder (config/, data/, bin/ with the SNFS tool stand-ins), and the other tool stand-ins on PATH.
#   STORAGEUTIL_SCRATCH  the scratch folder (default /tmp/storageutilsrv)
#   STORAGEUTIL_EXE      the built StorageUtilSrv.exe (default: built here into the scratch folder)
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
scratch=${STORAGEUTIL_SCRATCH:-/tmp/storageutilsrv}
mkdir -p "$scratch/registry" "$scratch/snfs/bin" "$scratch/snfs/config" "$scratch/snfs/data"
exe=${STORAGEUTIL_EXE:-}
if [ -z "$exe" ]; then
    dotnet build "$stubs/../src/StorageUtilSrv.csproj" -c Release -o "$scratch/build" >&2
    exe=$scratch/build/StorageUtilSrv.exe
fi

export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$scratch/registry
export APPSERVER_LOG=${APPSERVER_LOG:-$scratch/AppServer.log}
export PATH=$stubs/tools:$PATH
export SANCOM_ENCLOSURE=$scratch/enclosure.txt; [ -e "$SANCOM_ENCLOSURE" ] || cp "$stubs/SanCom/enclosure.txt" "$SANCOM_ENCLOSURE"
cd "$scratch" && ln -sfn / C:  # runs in the scratch folder, where drive C: is the root: C:\logs is /logs

# regkey 'Software\Key' name=value ...: writes the key's values, unless the key is there already.
regkey()
{
    local dir=$MONO_REGISTRY_PATH/LocalMachine/$(echo "$1" | tr 'A-Z\\' 'a-z/')
    shift
    [ -e "$dir/values.xml" ] && return 0
    mkdir -p "$dir"
    {
        echo "<values>"
        for pair in "$@"; do
            echo "<value name=\"${pair%%=*}\" type=\"string\">${pair#*=}</value>"
        done
        echo "</values>"
    } > "$dir/values.xml"
}

exec mono "$exe" "$@"
