# Stand-in for the server's Python bootstrap, which is not in this repository: it waits for the
# launcher's gate, prints each argument on a line of its own, and ends. Its own switches, for the
# tests: --stand-in-exit N ends with status N; --stand-in-leave-child leaves a process running
# and prints its pid.
import os, subprocess, sys, time

gate = os.environ.get("ATLAS_SERVER_START_GATE")
if not gate:
    sys.exit("Start the server through its launcher.")
for _ in range(100):
    if os.path.exists(gate) and open(gate).read() == "ready":
        break
    time.sleep(0.1)
else:
    sys.exit("The launcher did not open the start gate.")
args = sys.argv[1:]
for arg in args:
    print(arg)
if "--stand-in-leave-child" in args:
    print("child", subprocess.Popen(["sleep", "300"], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL).pid)
sys.exit(int(args[args.index("--stand-in-exit") + 1]) if "--stand-in-exit" in args else 0)
