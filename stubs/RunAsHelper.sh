#!/bin/sh
# Stand-in for the run-as helper, the program that starts another in a user's session.
# Usage: RunAsHelper.sh SESSION_ID APPLICATION [ARGUMENTS...]
session="$1"
application=$(printf '%s' "$2" | tr '\\' '/')
shift 2
echo "run-as helper: starting $application in session $session"
exec "$application" "$@"
