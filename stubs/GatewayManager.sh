#!/bin/sh
# Stand-in for the gateway manager: it says that it started, with which arguments, then ends.
echo "gateway manager: started with arguments: $*"
