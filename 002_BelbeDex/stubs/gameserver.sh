#!/bin/sh
# Stand-in for the game server that BelbeDex starts (no game server can be had here).
# It prints the arguments it was given (-fmt -par -dll -semaphore -port) and stays up until it is killed.
echo "Game server stand-in started with: $*"
while true; do
	sleep 1
done
