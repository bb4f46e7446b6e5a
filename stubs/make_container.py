#!/usr/bin/env python3
"""Builds a small example container (*.alvelor, a zip) for tests and local runs: latest.json
(schema 1, the three packages app/runtime/images the setup requires), legal/user-agreement.txt,
legal/privacy-policy.txt and one tiny zip archive per package under packages/.
Usage: python3 make_container.py <out.alvelor> [--omit <entry>]
Prints the legal bundle id that --accept-legal-bundle-sha256 expects (as the setup computes it:
SHA-256 of the sha256sum lines of latest.json and the two documents)."""
import hashlib, io, json, sys, zipfile

out = sys.argv[1]
omit = sys.argv[sys.argv.index("--omit") + 1] if "--omit" in sys.argv else None
entries = {}
packages = []
for pid, kind, unpack in (("app", "app", "main"), ("runtime", "runtime", "runtime"), ("images", "images", "images")):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(pid + ".txt", "example %s payload\n" % pid)
    data = buf.getvalue()
    url = "packages/%s.zip" % pid
    entries[url] = data
    packages.append({"id": pid, "kind": kind, "version": "1.0.0", "url": url, "unpackTo": unpack,
                     "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)})
manifest = {"schemaVersion": 1, "productName": "99模拟器", "version": "1.0.0", "channel": "internal-test",
            "minDiskGb": 8, "legal": {"status": "draft", "audience": "internal-test"}, "packages": packages}
docs = [("legal/user-agreement.txt", "用户协议（示例）\n内部测试草案｜非最终协议｜不得作为商业条款\n"),
        ("legal/privacy-policy.txt", "隐私政策（示例）\n内部测试草案｜非最终协议｜不得作为商业条款\n")]
entries["latest.json"] = json.dumps(manifest, ensure_ascii=False, indent=2).encode("utf-8")
for name, text in docs:
    entries[name] = text.encode("utf-8")
with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
    for name in ["latest.json"] + [d[0] for d in docs] + [p["url"] for p in packages]:
        if name != omit:
            z.writestr(name, entries[name])
sums = "".join("%s  %s\n" % (hashlib.sha256(entries[n]).hexdigest(), n)
               for n in ["latest.json"] + [d[0] for d in docs])
print("sha256:" + hashlib.sha256(sums.encode("utf-8")).hexdigest())
