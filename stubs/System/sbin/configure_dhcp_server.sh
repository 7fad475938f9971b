#!/bin/sh
# Stand-in for /usr/local/sbin/configure_dhcp_server.sh: records its arguments and changes nothing (record.sh).
. "$(dirname "$0")/record.sh"
