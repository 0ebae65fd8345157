# Stand-in for Dígame's own Python app (app/interpreter.py), which is not part of this project.
# It only shows what the launcher started it with -- its arguments, its working folder and the
# environment that the launcher sets -- printed and appended to started.txt in its working folder
# (pythonw.exe has no console), and exits with the number after --exit, else 0.
import json, os, sys

args = sys.argv[1:]
lines = ["args: " + json.dumps(args), "cwd: " + os.getcwd()] + [
    name + "=" + os.environ.get(name, "")
    for name in ("HF_HUB_CACHE", "HF_HUB_DISABLE_TELEMETRY", "INTERPRETER_PREFETCH", "PYTHONNOUSERSITE")]
print("\n".join(lines))
with open("started.txt", "a") as f:
    f.write("\n".join(lines) + "\n")
sys.exit(int(args[args.index("--exit") + 1]) if "--exit" in args else 0)
