#!/usr/bin/env bash
# Starts Debian's openssh-server for the SSH copy tests: 127.0.0.1, its own config and host key in a
# temp folder, and a normal password account. Run as root (.ci/run does); openssh-server installed.
set -euo pipefail
user=${ZENVE_SSH_USER:-zenvetest} pass=${ZENVE_SSH_PASS:-zenvetest-pw} port=${ZENVE_SSH_PORT:-2222}
dir=${TMPDIR:-/tmp}/zenve-sshd
mkdir -p "$dir" /run/sshd
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$pass" | chpasswd
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_ed25519"
cat >"$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $user
CONF
if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then kill -HUP "$(cat "$dir/sshd.pid")"
else /usr/sbin/sshd -f "$dir/sshd_config"; fi
