"""Stand-in for the runtime's toolbox feed worker: records in the workspace's logs folder that it
ran and the variables it got, then waits until it is ended."""
import os
import time

HANDED = ("OBRIREL_BROKER_NAME", "MT5_BROKER_GATEWAY", "MT5_BROKER_SERVICE_URL", "MT5_GRPC_TARGET",
          "MT5_HOST", "MT5_PORT", "MT5_LOGIN", "MT5_TERMINAL_DEVICE")


def run(name):
    logs = os.path.join(os.environ.get("MT5_TERMINAL_DATA_PATH", "."), "logs")
    os.makedirs(logs, exist_ok=True)
    with open(os.path.join(logs, name + ".log"), "a", encoding="utf-8") as log:
        log.write("%s ran as process %d\n" % (name, os.getpid()))
        for key in HANDED:
            log.write("%s=%s\n" % (key, os.environ.get(key, "")))
        log.write("MT5_PASSWORD is %s\n" % ("set" if os.environ.get("MT5_PASSWORD") else "empty"))
    while True:
        time.sleep(60)


if __name__ == "__main__":
    run("toolbox_feed")
