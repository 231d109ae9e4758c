#!/usr/bin/env bash
# Starts StorageUtilSrv under Mono, with the stand-ins in stubs/ taking the place of the hosts this
# machine lacks: a scratch registry holding what an SNFS and K2 installation hold, the SNFS install
# folder (config/, data/, bin/ with the SNFS tool stand-ins), and the other tool stand-ins on PATH.
#   STORAGEUTIL_SCRATCH  the scratch folder (default /tmp/storageutilsrv)
#   STORAGEUTIL_EXE      the built StorageUtilSrv.exe (default: built here into the scratch folder)
#   STORAGEUTIL_PNP_DEVICES  the PnP device ids WMI lists, ';'-separated (a K2 Summit has its PCI\VEN_1FCA&DEV_...)
# The stand-ins keep their state in the scratch folder: drives (seeded from stubs/snfs/drives; write your own to
# change the hardware), drives.labels, drives.volumes, services/ (one file a service), fbwf.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
scratch=${STORAGEUTIL_SCRATCH:-/tmp/storageutilsrv}
mkdir -p "$scratch/registry" "$scratch/snfs/bin" "$scratch/snfs/config" "$scratch/snfs/data" "$scratch/services"
exe=${STORAGEUTIL_EXE:-}
if [ -z "$exe" ]; then
    dotnet build "$stubs/../src/StorageUtilSrv.csproj" -c Release -o "$scratch/build" >&2
    exe=$scratch/build/StorageUtilSrv.exe
fi

export STORAGEUTIL_SCRATCH=$scratch
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$scratch/registry
export APPSERVER_LOG=${APPSERVER_LOG:-$scratch/AppServer.log}
export PATH=$stubs/tools:$PATH
export SANCOM_ENCLOSURE=$scratch/enclosure.txt; [ -e "$SANCOM_ENCLOSURE" ] || cp "$stubs/SanCom/enclosure.txt" "$SANCOM_ENCLOSURE"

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

regkey 'Software\ADIC\CentraVision File System\1' "InstallDir=$scratch/snfs" CvfsRevision=5.4.2
regkey 'Software\IxmeZo\SNFS' DriveLetter=V
for tool in cvlabel cvmkfs cvfsck cvupdatefs cvadmin; do ln -sf "$stubs/snfs/snfs.py" "$scratch/snfs/bin/$tool"; done
[ -e "$scratch/drives" ] || cp "$stubs/snfs/drives" "$scratch/drives"
# on a SAN, the file system servers: this machine
[ -e "$scratch/snfs/config/fsnameservers" ] || uname -n > "$scratch/snfs/config/fsnameservers"
for service in CvfsPM CvfsRPCPM; do [ -e "$scratch/services/$service" ] || echo Running > "$scratch/services/$service"; done
cd "$scratch" && ln -sfn / C:  # runs in the scratch folder, where drive C: is the root: C:\logs is /logs
mkdir -p V:                     # and V:, the SNFS file system's drive, a folder
# FileSystemMgr runs Environment.SystemDirectory ("" under Mono) + "\FBWFMGR.exe": Mono finds a file of that literal
# name in the current folder, then runs /FBWFMGR.exe.
cp "$stubs/tools/FBWFMGR.exe" /FBWFMGR.exe && ln -sf /FBWFMGR.exe '\FBWFMGR.exe' || echo "start-service.sh: cannot write /FBWFMGR.exe" >&2

exec mono "$exe" "$@"
