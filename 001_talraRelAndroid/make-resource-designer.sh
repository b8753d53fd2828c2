#!/bin/bash
# Regenerates src/Resource.Designer.cs from AndroidManifest.xml and Resources/ with aapt, as the
# Xamarin build does: resource files are copied with lower-case names, aapt writes R.java, and its
# ids go into the designer under the names of the files in Resources/. The Styleable block that the
# designer already holds is kept as it is; its fields are declared from the names it assigns.
# Needs: apt-get install aapt android-framework-res
set -euo pipefail
cd "$(dirname "$0")"
FRAMEWORK=${FRAMEWORK:-/usr/share/android-framework-res/framework-res.apk}
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

python3 - "$tmp" <<'EOF'
import os, re, shutil, sys
tmp = sys.argv[1]
ref = re.compile(r'@(\+?)(drawable|mipmap|layout|xml)/([A-Za-z0-9_]+)')
fix = lambda s: ref.sub(lambda m: '@%s%s/%s' % (m.group(1), m.group(2), m.group(3).lower()), s)
for d in sorted(os.listdir('Resources')):
    os.makedirs(os.path.join(tmp, 'res', d))
    for f in sorted(os.listdir(os.path.join('Resources', d))):
        src, dst = os.path.join('Resources', d, f), os.path.join(tmp, 'res', d, f.lower())
        if f.endswith('.xml'):
            open(dst, 'w').write(fix(open(src).read()))
        else:
            shutil.copyfile(src, dst)
open(os.path.join(tmp, 'AndroidManifest.xml'), 'w').write(fix(open('AndroidManifest.xml').read()))
EOF

mkdir "$tmp/gen"
aapt package -f -m -J "$tmp/gen" -M "$tmp/AndroidManifest.xml" -S "$tmp/res" -I "$FRAMEWORK"

python3 - "$(find "$tmp/gen" -name R.java)" src/Resource.Designer.cs <<'EOF'
import os, re, sys
rjava, designer = sys.argv[1], sys.argv[2]
classes = {}
for cls, body in re.findall(r'public static final class (\w+) \{(.*?)\n    \}', open(rjava).read(), re.S):
    fields = re.findall(r'public static final int (\w+)=0x([0-9a-f]+);', body)
    if fields:
        classes[cls] = fields
# File-based resources keep the case of their file in Resources/, as Xamarin's designer does.
names = {}
for d in os.listdir('Resources'):
    for f in os.listdir(os.path.join('Resources', d)):
        names[(d.split('-')[0], f.split('.')[0].lower())] = f.split('.')[0]
lines = open(designer).read().split('\n')
start = lines.index('\t\tpublic partial class Styleable {')
end = start - 1
while not lines[end].startswith('\tpublic partial class Resource {'):
    end -= 1
styleable = [l for l in lines[start:] if not re.match(r'\t\t\tpublic static int\[\] \w+;$', l)]
while styleable[2] == '\t\t\t':
    del styleable[2]
out = lines[:end + 2]
for cls in sorted(classes, key=lambda c: c.capitalize()):
    name = {'attr': 'Attribute', 'anim': 'Animation'}.get(cls, cls.capitalize())
    out += ['\t\tpublic partial class %s {' % name, '\t\t\t']
    fields = sorted((names.get((cls, n), n), v) for n, v in classes[cls])
    for n, v in fields:
        out += ['\t\t\t// aapt resource value: 0x%s' % v.upper(), '\t\t\tpublic const int %s = %d;' % (n, int(v, 16)), '\t\t\t']
    out += ['\t\t\tstatic %s() {' % name, '\t\t\t\tglobal::Android.Runtime.ResourceIdManager.UpdateIdValues();', '\t\t\t}',
            '\t\t\tprivate %s() {' % name, '\t\t\t}', '\t\t}', '\t\t']
arrays = re.findall(r'^\t\t\t\t(\w+) = new int\[\] \{', '\n'.join(styleable), re.M)
out += styleable[:2] + ['\t\t\tpublic static int[] %s;' % a for a in arrays] + ['\t\t\t'] + styleable[2:]
open(designer, 'w').write('\n'.join(out))
EOF
