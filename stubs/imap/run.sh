#!/usr/bin/env bash
# Stand-in mail server for the card payment mails (the program reads them over IMAP with MailKit).
# Not a mail provider: Debian's dovecot-imapd, started in the foreground on 127.0.0.1 with its own
# configuration under DIR, one user from a password file, STARTTLS with a self-signed certificate
# made here (DIR/cert.pem), and a Maildir (DIR/home/USER/Maildir) that a caller fills with mails.
# The program reaches it as a mail account of kind "직접 입력" with host 127.0.0.1 and this port.
# Needs the Debian packages dovecot-imapd and openssl. Stop it by killing the printed pid.
# Usage: stubs/imap/run.sh DIR PORT USER PASSWORD      (prints the dovecot pid, returns when ready)
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd); port=$2; user=$3; pass=$4
mkdir -p "$dir/run" "$dir/state" "$dir/home/$user/Maildir"/{cur,new,tmp}
[ -f "$dir/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" >/dev/null 2>&1
printf '%s:{PLAIN}%s\n' "$user" "$pass" > "$dir/passwd"
mail_uid=$(id -u dovecot); mail_gid=$(id -g dovecot)
chown -R "$mail_uid:$mail_gid" "$dir/home"
cat > "$dir/dovecot.conf" <<CONF
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
disable_plaintext_auth = yes
auth_mechanisms = plain login
first_valid_uid = $mail_uid
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $dir/passwd
}
userdb {
  driver = static
  args = uid=$mail_uid gid=$mail_gid home=$dir/home/%u
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $port
  }
  inet_listener imaps {
    port = 0
  }
}
CONF
/usr/sbin/dovecot -F -c "$dir/dovecot.conf" >"$dir/stdout.log" 2>&1 &
pid=$!
for _ in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then echo "$pid"; exit 0; fi
  kill -0 "$pid" 2>/dev/null || { cat "$dir/stdout.log" "$dir/dovecot.log" >&2 2>/dev/null; exit 1; }
  sleep 0.2
done
echo "dovecot did not start" >&2; kill "$pid" 2>/dev/null; exit 1
