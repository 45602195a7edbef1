#!/bin/bash
# The one test command: installs what the tests need when it is missing, starts the test
# servers on loopback (each with its own config and data under tests/state), then builds the
# solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
state=$root/tests/state
mkdir -p "$state"

# Debian's packages, installed once.
missing=()
[[ -x /usr/sbin/sshd ]] || missing+=(openssh-server)
command -v ssh-add >/dev/null || missing+=(openssh-client)
command -v socat >/dev/null || missing+=(socat)
command -v puttygen >/dev/null || missing+=(putty-tools)
[[ -x /usr/sbin/mariadbd ]] || missing+=(mariadb-server)
if ((${#missing[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# OpenSSH's server on 127.0.0.1:22922: password, key and keyboard-interactive login for the test
# user, forwarding allowed, the sftp subsystem.
id ralvitest >/dev/null 2>&1 || useradd -m -s /bin/bash ralvitest
echo 'ralvitest:Test-Pass-2026' | chpasswd
install -d -o ralvitest -g ralvitest -m 700 /home/ralvitest/.ssh
touch /home/ralvitest/.ssh/authorized_keys
chown ralvitest:ralvitest /home/ralvitest/.ssh/authorized_keys
[[ -f $state/ssh_host_ed25519_key ]] || ssh-keygen -q -t ed25519 -N '' -f "$state/ssh_host_ed25519_key"
cat > "$state/sshd_config" <<CONF
Port 22922
ListenAddress 127.0.0.1
HostKey $state/ssh_host_ed25519_key
PidFile $state/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
AllowUsers ralvitest
AllowTcpForwarding yes
AllowAgentForwarding yes
MaxAuthTries 20
MaxStartups 100
Subsystem sftp internal-sftp
CONF
mkdir -p /run/sshd
# A test server left from an earlier run, of this clone or another, gives way.
pkill -f 'sshd -f .*/tests/state/sshd_config' && sleep 0.5 || true
/usr/sbin/sshd -f "$state/sshd_config"

# MariaDB on 127.0.0.1:33306 with a data folder of its own and an admin account for the tests,
# which make their own database, table and read-only user.
pkill -f 'mariadbd .*--datadir=.*/tests/state/mariadb' && sleep 2 || true
if [[ ! -d $state/mariadb/mysql ]]; then
  mariadb-install-db --user=root --datadir="$state/mariadb" --auth-root-authentication-method=socket >/dev/null
fi
/usr/sbin/mariadbd --no-defaults --user=root --datadir="$state/mariadb" --bind-address=127.0.0.1 --port=33306 \
  --socket="$state/mariadb.sock" --pid-file="$state/mariadb.pid" --skip-log-bin >"$state/mariadb.log" 2>&1 &
for _ in $(seq 60); do [[ -S $state/mariadb.sock ]] && break; sleep 0.5; done
mariadb --no-defaults --socket="$state/mariadb.sock" -u root -e \
  "CREATE USER IF NOT EXISTS 'ralviadmin'@'127.0.0.1' IDENTIFIED BY 'Admin-Pass-2026';
   GRANT ALL ON *.* TO 'ralviadmin'@'127.0.0.1' WITH GRANT OPTION;"

dotnet test RalviTec.slnx
