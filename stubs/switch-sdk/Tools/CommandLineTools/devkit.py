# Stand-in for the dev kit and the Target Manager's state, shared by the SDK tool stand-ins: the dev kit is this machine.
import hashlib, os, socket, subprocess, sys, zipfile
import xml.etree.ElementTree as ET

NAME = socket.gethostname()
SERIAL = 'XAL%010d' % (int(hashlib.md5(NAME.encode()).hexdigest(), 16) % 10**10)
STATE = os.path.join(os.path.expanduser('~'), '.devkit')
HTCS = os.path.join(STATE, 'htcs', SERIAL)
APPS = os.path.join(STATE, 'apps')
CONTROL = 'control0.ncd/control.nacp'

def fail(msg):
    print('%s: %s' % (os.path.basename(sys.argv[0]), msg), file=sys.stderr)
    sys.exit(1)

def need(path):
    if not os.path.exists(path):
        fail('not found: ' + path)
    return path

def parse(argv, flags=()):
    """Options (-o value, --name value; --program takes two) and the positional arguments."""
    opts, rest, i = {}, [], 0
    while i < len(argv):
        a = argv[i]
        if a in flags:
            opts[a] = True
        elif a == '--program':
            opts[a] = argv[i + 1:i + 3]
            i += 2
        elif a.startswith('-') and i + 1 < len(argv):
            opts[a] = argv[i + 1]
            i += 1
        else:
            rest.append(a)
        i += 1
    return opts, rest

def control(nmeta):
    """The control data of an nmeta: Id=, Title=, StartupUserAccount= lines."""
    try:
        root = ET.parse(need(nmeta)).getroot()
    except ET.ParseError as e:
        fail('%s: %s' % (nmeta, e))
    app_id = root.findtext('Core/ApplicationId')
    if not app_id:
        fail(nmeta + ' has no Core/ApplicationId')
    return 'Id=%s\nTitle=%s\nStartupUserAccount=%s\n' % (app_id.strip(), root.findtext('Application/Title/Name'), root.findtext('Application/StartupUserAccount'))

def nsp_property(nsp, key):
    with zipfile.ZipFile(need(nsp)) as z:
        for line in z.read(CONTROL).decode().splitlines():
            if line.startswith(key + '='):
                return line[len(key) + 1:]

def run_program(app, args):
    """Runs a signed application folder: program0.ncd/code/main, in program0.ncd/data; returns its status."""
    if not os.path.isdir(app):
        fail('no application at ' + app)
    for f in ('program0.ncd/code/main', 'program0.ncd/code/main.npdm', CONTROL):
        if not os.path.isfile(os.path.join(app, f)):
            fail('%s is not a signed application: no %s' % (app, f))
    return subprocess.call([os.path.join(app, 'program0.ncd/code/main')] + args, cwd=os.path.join(app, 'program0.ncd/data'))
