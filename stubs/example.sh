#!/bin/bash
# Example data for the stand-in server (stubs/server.py) and a game folder that points at it.
#   bash stubs/example.sh ROOT GAMEDIR PORT
# Builds the launcher (Debug for GAMEDIR, Release as the build the launcher server publishes) and
# the kernel32 stand-in, then writes:
#   ROOT/patch/game/      a few game files and files.txt ('version|V', then 'rel|size|md5')
#   ROOT/patch/launcher/  SolroTro.exe, launcher_version.txt ('version|MD5|size'), launcher_ui.txt
#   ROOT/accounts.txt, ROOT/device_bans.txt
#   GAMEDIR/              SolroTro.exe, launcher.ini, the game stand-in ExEWarZ_test.exe
set -e
root=$1 game=$2 port=$3
here=$(cd "$(dirname "$0")/.." && pwd)
[ -n "$port" ] || { echo "usage: bash stubs/example.sh ROOT GAMEDIR PORT" >&2; exit 2; }
gcc -shared -fPIC -o "$here/stubs/libkernel32.so" "$here/stubs/kernel32.c"
dotnet build "$here/src" -nologo -v q
dotnet build "$here/src" -nologo -v q -c Release
version=$(sed -n 's/.*Version = "\(.*\)".*/\1/p' "$here/src/AppInfo.cs")

# files.txt for the files under a folder
files_txt() {
    local list
    list=$(cd "$1" && echo "version|$2" && find . -type f ! -name files.txt -printf '%P\n' | sort | while read -r f; do
        echo "$f|$(stat -c %s "$f")|$(md5sum "$f" | cut -c1-32)"
    done)
    echo "$list" > "$1/files.txt"
}

mkdir -p "$root/patch/game/data" "$root/patch/launcher"
head -c 2000000 /dev/urandom > "$root/patch/game/Game.dat"
head -c 40000000 /dev/urandom > "$root/patch/game/data/world.pak"
head -c 300000 /dev/urandom > "$root/patch/game/data/ui.pak"
files_txt "$root/patch/game" 1.0.0

exe="$root/patch/launcher/SolroTro.exe"
cp "$here/src/bin/Release/net48/SolroTro.exe" "$exe"
echo "$version|$(md5sum "$exe" | cut -c1-32)|$(stat -c %s "$exe")" > "$root/patch/launcher/launcher_version.txt"
cat > "$root/patch/launcher/launcher_ui.txt" <<'UI'
tag=เซิร์ฟทดสอบ
tagline=เซิร์ฟทดสอบบนเครื่องนี้  •  ล่าของแรร์  •  PVP
news=อัปเดตแพตช์ 1.0.0|แก้บั๊กและเพิ่มห้องใหม่|https://www.game-site.example/news
news=กิจกรรมสุดสัปดาห์|ฟาร์มของแรร์ x2 ทุกเสาร์-อาทิตย์|
tip=กด E ค้างเพื่อเก็บของ|เล็งไปที่ของบนพื้นแล้วกด E ค้างไว้|pickup
tip=ระบบ VIP|VIP 1-10 ยิ่งสูงยิ่งลดดาเมจที่โดน|vip
promo=เติมเงินรับโบนัส 20%|ถึงสิ้นเดือนนี้เท่านั้น|https://www.game-site.example/topup
game2=LOWPLAYZ|https://www.facebook.com/lowplayz
UI
printf '%s\n' 'player@example.com|secret123|1001|100|0|0' 'suspended@example.com|secret123|1002|200|1500|0' \
    'device@example.com|secret123|1003|100|0|0' > "$root/accounts.txt"
echo '1003|77' > "$root/device_bans.txt"

mkdir -p "$game"
cp "$here/src/bin/Debug/net48/SolroTro.exe" "$game/"
install -m 755 "$here/stubs/ExEWarZ_test.exe" "$game/ExEWarZ_test.exe"
printf 'patch_url=http://127.0.0.1:%s/patch/game/\napi_url=http://127.0.0.1:%s/fatz_api/\n' "$port" "$port" > "$game/launcher.ini"
echo "example ready: serve it with  python3 stubs/server.py $root $port"
