#!/bin/bash
# Stand-in for the runtime's Linux launch script: runs the game beside it.
cd "$(dirname "$0")" && exec ./runner "$@"
