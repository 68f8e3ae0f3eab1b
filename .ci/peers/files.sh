#!/usr/bin/env bash
# File-transfer peers on 127.0.0.1 for tests/Files: two instances of Debian's sshd on 2222 and 2223
# (own configs and host keys under $state; password, keyboard-interactive and key logins, the sftp
# subsystem, port forwarding) and vsftpd on 2121 with explicit TLS (a self-signed certificate for
# 127.0.0.1, $state/ftp.crt, which the tests trust), passive ports 30000-30049 and anonymous reading
# of /srv/rc-files-anon. The test user is "rcfiles", password "rcfiles-pw", key
# $state/client_ed25519. Idempotent: what already answers is left running.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get -o DPkg::Lock::Timeout=600 install -y -qq openssh-server openssh-client vsftpd openssl >/dev/null
state=/var/lib/rc-files-peers
mkdir -p "$state" /run/sshd /var/run/vsftpd/empty /srv/rc-files-anon

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 300); do answers "$1" && return 0; sleep 0.1; done; echo "files peer did not start on $1" >&2; return 1; }

id rcfiles >/dev/null 2>&1 || useradd -m -s /bin/bash rcfiles
echo 'rcfiles:rcfiles-pw' | chpasswd
[ -f "$state/client_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C rcfiles -f "$state/client_ed25519"
install -d -o rcfiles -g rcfiles -m 700 /home/rcfiles/.ssh
install -o rcfiles -g rcfiles -m 600 "$state/client_ed25519.pub" /home/rcfiles/.ssh/authorized_keys
echo "welcome" > /srv/rc-files-anon/welcome.txt

for port in 2222 2223; do
  [ -f "$state/host_$port" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/host_$port"
  cat > "$state/sshd_$port.conf" <<EOF
Port $port
ListenAddress 127.0.0.1
HostKey $state/host_$port
PidFile $state/sshd_$port.pid
AuthorizedKeysFile .ssh/authorized_keys
PubkeyAuthentication yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
UsePAM yes
AllowUsers rcfiles
AllowTcpForwarding yes
MaxStartups 100
Subsystem sftp internal-sftp
EOF
  answers $port || /usr/sbin/sshd -f "$state/sshd_$port.conf" -E "$state/sshd_$port.log"
done

[ -f "$state/ftp.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -addext subjectAltName=IP:127.0.0.1 -keyout "$state/ftp.key" -out "$state/ftp.crt" 2>/dev/null
cat > "$state/vsftpd.conf" <<EOF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=YES
no_anon_password=YES
anon_root=/srv/rc-files-anon
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_min_port=30000
pasv_max_port=30049
ssl_enable=YES
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
rsa_cert_file=$state/ftp.crt
rsa_private_key_file=$state/ftp.key
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
max_per_ip=100
vsftpd_log_file=$state/vsftpd.log
EOF
answers 2121 || /usr/sbin/vsftpd "$state/vsftpd.conf"

for port in 2222 2223 2121; do wait_for $port; done
