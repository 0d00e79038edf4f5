"""Stand-in for the runtime's feed supervisor: records like toolbox_feed.py, then waits."""
from toolbox_feed import run

run("feed_supervisor")
