#!/usr/bin/env python3
"""Stand-in for the SNFS (StorNext CVFS) command-line tools, which these machines lack: cvlabel, cvmkfs, cvfsck,
cvupdatefs and cvadmin, each run by its name (start-service.sh links the names to this file in <install>/bin).
It keeps its state in plain files:
  $STORAGEUTIL_SCRATCH/drives         the simulated drives, one a line: number sectors sector-size serial system|lun product
  $STORAGEUTIL_SCRATCH/drives.labels  the SNFS labels written on them, one a line: serial label sectors
  $STORAGEUTIL_SCRATCH/drives.volumes their Windows volumes, which the diskpart stand-in makes
  <install>/data/<fs>/state           a made file system: its disks, its state (stopped, started, active), its clients
and reads <install>/config/<fs>.cfg. cvlabel's -f (no questions asked) and -G change nothing here. Windows paths in
the arguments are mapped as MONO_IOMAP maps them; the output lines end in CRLF, as on Windows.
"""
import os, re, socket, sys

SCRATCH = os.environ.get("STORAGEUTIL_SCRATCH", "/tmp/storageutilsrv")
DRIVES = os.path.join(SCRATCH, "drives")
ROOT = os.path.dirname(os.path.dirname(os.path.abspath(sys.argv[0])))


def out(line=""):
    sys.stdout.write(line + "\r\n")


def fail(message):
    out(message)
    sys.exit(1)


def unix(path):
    return re.sub(r"^[A-Za-z]:", "", path.replace("\\", "/"))


def table(path):
    """The lines of a plain state file, split into words (comments and blank lines left out)."""
    if not os.path.exists(path):
        return []
    with open(path) as f:
        return [line.split() for line in f if line.strip() and not line.startswith("#")]


def drives():
    return [dict(num=int(f[0]), sectors=int(f[1]), size=int(f[2]), serial=f[3], system=f[4] == "system",
                 product=" ".join(f[5:])) for f in table(DRIVES)]


def labels():
    return {f[0]: (f[1], int(f[2])) for f in table(DRIVES + ".labels")}


def write_labels(labelled):
    with open(DRIVES + ".labels", "w") as f:
        f.writelines("%s %s %d\n" % (serial, label, sectors) for serial, (label, sectors) in labelled.items())


def windows_serials():
    return {f[0] for f in table(DRIVES + ".volumes")} | {d["serial"] for d in drives() if d["system"]}


# ---- cvlabel -------------------------------------------------------------------------------------------------
def cvlabel(args):
    flags = "".join(a[1:] for a in args if a.startswith("-"))
    operands = [a for a in args if not a.startswith("-")]
    labelled = labels()
    if "L" in flags or "l" in flags:
        windows = windows_serials()
        for d in drives():
            label = labelled.get(d["serial"])
            kind = "Windows partitions" if d["serial"] in windows else 'SNFS "%s"' % label[0] if label else "unknown"
            head = "PhysicalDrive%d [%s] %s" % (d["num"], d["product"], kind)
            if "L" in flags:
                out("%s Controller 'default', Serial '%s', Sector Size %d, Sectors Max %d (%.1f GB)"
                    % (head, d["serial"], d["size"], d["sectors"], d["sectors"] * d["size"] / 1e9))
            else:
                out("%s Sectors: %d. Sector Size: %d. Maximum sectors: %d."
                    % (head, label[1] if label else 0, d["size"], d["sectors"]))
        return
    if "u" in flags:  # unlabel the drives named (by label or PhysicalDriveN)
        for name in operands:
            for d in drives():
                label = labelled.get(d["serial"])
                if label and name in (label[0], "PhysicalDrive%d" % d["num"]):
                    del labelled[d["serial"]]
                    out("Label %s removed from PhysicalDrive%d." % (label[0], d["num"]))
        write_labels(labelled)
        return
    # label the drives as the label file says: label PhysicalDriveN sectors
    for label, device, sectors in table(unix(operands[0])):
        d = next((d for d in drives() if "PhysicalDrive%d" % d["num"] == device), None)
        if d is None:
            fail("Device %s not found." % device)
        if int(sectors) > d["sectors"]:
            fail("Label %s asks for %s sectors; %s has %d." % (label, sectors, device, d["sectors"]))
        labelled = {s: l for s, l in labelled.items() if l[0] != label}
        labelled[d["serial"]] = (label, int(sectors))
        out("New label %s (%s sectors) written to %s." % (label, sectors, device))
    write_labels(labelled)


# ---- the file system ---------------------------------------------------------------------------------------------
def read_cfg(fs):
    """The disks ({name: (sectors, sector size, device file or None)}) and stripe groups ({name: [disks]}) of a cfg."""
    path = os.path.join(ROOT, "config", fs + ".cfg")
    if not fs or not os.path.exists(path):
        fail("Cannot read the configuration of file system '%s'." % fs)
    with open(path) as f:
        sections = re.findall(r"^\[(\w+)\s+([^\]]+)\]\s*$(.*?)(?=^\[|\Z)", f.read(), re.M | re.S)
    def value(body, key):
        found = re.search(r"^%s\s+(\S+)" % key, body, re.M)
        return found.group(1) if found else None
    types = {name: (int(value(body, "Sectors")), int(value(body, "SectorSize"))) for kind, name, body in sections if kind == "DiskType"}
    disks, groups = {}, {}
    for kind, name, body in sections:
        if kind == "Disk":
            if value(body, "Type") not in types:
                fail("Disk %s has an unknown type %s." % (name, value(body, "Type")))
            disks[name] = types[value(body, "Type")] + (value(body, "DeviceName"),)
        elif kind == "StripeGroup":
            groups[name] = re.findall(r"^Node\s+(\S+)", body, re.M)
            for node in groups[name]:
                if node not in disks:
                    fail("Stripe group %s names disk %s, which is not configured." % (name, node))
    return disks, groups


def check_disks(fs, disks, make=False):
    """Each disk must be a labelled drive, or a file in data/<fs> (made when missing, if make), holding the sectors its
    type gives."""
    labelled = {label: (sectors, serial) for serial, (label, sectors) in labels().items()}
    sizes = {d["serial"]: d["size"] for d in drives()}
    for name, (sectors, size, device) in disks.items():
        if device:
            path = os.path.join(ROOT, "data", fs, unix(device))
            if make and not os.path.exists(path):
                os.makedirs(os.path.dirname(path), exist_ok=True)
                with open(path, "wb") as f:
                    f.truncate(sectors * size)
            if not os.path.exists(path) or os.path.getsize(path) < sectors * size:
                fail("Disk %s: %s is missing or smaller than %d sectors." % (name, path, sectors))
        elif name not in labelled or labelled[name][1] not in sizes:
            fail("Disk %s: no drive carries this label." % name)
        elif labelled[name][0] < sectors or sizes[labelled[name][1]] != size:
            fail("Disk %s: the drive's label holds %d sectors of %d bytes, the cfg asks for %d of %d."
                 % (name, labelled[name][0], sizes[labelled[name][1]], sectors, size))


def state_path(fs):
    return os.path.join(ROOT, "data", fs, "state")


def read_state(fs):
    state = {f[0]: f[1:] for f in table(state_path(fs))}
    if not state:
        fail("File system '%s' has not been made." % fs)
    return state


def write_state(fs, state):
    os.makedirs(os.path.dirname(state_path(fs)), exist_ok=True)
    with open(state_path(fs), "w") as f:
        f.writelines(" ".join([key] + words) + "\n" for key, words in state.items())


def stopped(fs):
    state = read_state(fs)
    if state["status"] != ["stopped"]:
        fail("File system '%s' is %s: stop it first." % (fs, state["status"][0]))
    return state


def cvmkfs(args):
    fs = args[-1]
    if os.path.exists(state_path(fs)):
        stopped(fs)
    disks, groups = read_cfg(fs)
    check_disks(fs, disks, make=True)
    write_state(fs, {"status": ["stopped"], "disks": sorted(disks), "clients": []})
    out("Created file system '%s': %d disks in %d stripe groups." % (fs, len(disks), len(groups)))


def cvupdatefs(args):
    fs = args[-1]
    state = stopped(fs)
    disks, groups = read_cfg(fs)
    for name in state["disks"]:
        if name not in disks:
            fail("Disk %s of file system '%s' is missing from its cfg: disks cannot be removed." % (name, fs))
    check_disks(fs, disks)
    added = sorted(set(disks) - set(state["disks"]))
    for name in added:
        out("Adding disk %s to stripe group %s." % (name, next((g for g, nodes in groups.items() if name in nodes), "(none)")))
    state["disks"] = sorted(disks)
    write_state(fs, state)
    out("File system '%s' updated: %d disks added." % (fs, len(added)))


def cvfsck(args):
    fs = args[-1]
    state = stopped(fs)
    disks, groups = read_cfg(fs)
    labelled = {label for label, sectors in labels().values()}
    problems = ["Disk %s is not in the cfg." % n for n in state["disks"] if n not in disks]
    problems += ["Disk %s is not in the file system: run cvupdatefs." % n for n in disks if n not in state["disks"]]
    problems += ["Disk %s has lost its label." % n for n in state["disks"] if n in disks and not disks[n][2] and n not in labelled]
    out("Checking file system '%s': %d disks in %d stripe groups." % (fs, len(state["disks"]), len(groups)))
    for problem in problems:
        out(problem)
    out("File system '%s': %s." % (fs, "%d problems found" % len(problems) if problems else "no problems found"))
    sys.exit(1 if problems else 0)


def cvadmin(args):
    words = args[args.index("-e") + 1].split() if "-e" in args else []
    if not words:
        fail("Usage: cvadmin [-F fs] -e \"start|stop|activate fs\" | -e who")
    fs = args[args.index("-F") + 1] if "-F" in args else words[-1] if len(words) > 1 else ""
    state = read_state(fs)
    status = state["status"][0]
    if words[0] == "start":
        if status == "stopped":
            disks, groups = read_cfg(fs)
            check_disks(fs, disks)
            state["status"] = ["started"]
        out("File system '%s' is %s." % (fs, state["status"][0]))
    elif words[0] == "activate":
        if status == "stopped":
            fail("File system '%s' is not started." % fs)
        state.update(status=["active"], clients=[socket.gethostname()])
        out("File system '%s' is active." % fs)
    elif words[0] == "stop":
        state.update(status=["stopped"], clients=[])
        out("File system '%s' stopped." % fs)
    elif words[0] == "who":
        out('Client list for file system "%s":' % fs)
        out("ID   Type  Location")
        for i, client in enumerate(state["clients"], 1):
            out("%3d  CLI   %s" % (i, client))
    else:
        fail("Unknown command %s." % words[0])
    write_state(fs, state)


if __name__ == "__main__":
    tool = os.path.basename(sys.argv[0])
    {"cvlabel": cvlabel, "cvmkfs": cvmkfs, "cvupdatefs": cvupdatefs, "cvfsck": cvfsck, "cvadmin": cvadmin}[tool](sys.argv[1:])
