#!/usr/bin/env bash
# Menjalankan BraroRio di Linux dengan pengganti dari stubs/ untuk yang tak ada di sini: Windows
# Defender (MpCmdRun.exe, powershell.exe), situs unduhan (situs.py di 127.0.0.1:443, dengan
# pembaruan.example dan shield.example di /etc/hosts), berkas hosts Windows (stubs/drivers/etc/hosts)
# dan peluncuran .exe Windows dengan UAC (Peluncur.cs dibundel mkbundle: relaunch "runas" dan installer).
# Sebagai root (port 443, /etc/hosts, sertifikat): bash stubs/mulai.sh [--latar] [--uji-pembaruan SITUS]
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
keluaran="$stubs/../BraroRio/bin/Debug/net48"
dibuat="$stubs/dibuat"

command -v mkbundle >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq \
  mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb ca-certificates-mono; }
dotnet build "$stubs/../BraroRio/BraroRio.csproj" -nologo -v q
# Bundel "braro" (Peluncur.cs) menjalankan BraroRio.exe, atau installer yang dijalankan program.
(cd "$keluaran" && mcs -nologo -out:Peluncur.exe "$stubs/Peluncur.cs" && mkbundle --simple -o braro Peluncur.exe -L . \
  -L /usr/lib/mono/4.5 --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null)
mkdir -p "$HOME/Downloads"

# Situs tiruan: sertifikatnya dibuat sekali dan dipercaya sistem serta Mono (cert-sync).
mkdir -p "$dibuat"
if [ ! -f "$dibuat/sertifikat.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=BraroRio situs tiruan" \
    -addext "subjectAltName=DNS:pembaruan.example,DNS:shield.example" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dibuat/kunci.pem" -out "$dibuat/sertifikat.pem" 2>/dev/null
  cp "$dibuat/sertifikat.pem" /usr/local/share/ca-certificates/brarorio-situs-tiruan.crt
  update-ca-certificates >/dev/null
fi
grep -q "pembaruan.example" /etc/hosts || echo "127.0.0.1 pembaruan.example shield.example" >> /etc/hosts
python3 "$stubs/situs.py" "$dibuat/situs" "$dibuat/sertifikat.pem" "$dibuat/kunci.pem" &
latar="$!"
trap 'kill $latar' EXIT

# Program mencari "Windows Defender/MpCmdRun.exe" dan drivers/etc/hosts relatif ke folder kerjanya.
cd "$stubs"
mkdir -p drivers/etc
[ -f drivers/etc/hosts ] || printf '127.0.0.1 localhost\n' > drivers/etc/hosts
export PATH="$stubs:$PATH"
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x900x24 & latar="$latar $!"
  export DISPLAY=:99
fi
"$keluaran/braro" "$@"
