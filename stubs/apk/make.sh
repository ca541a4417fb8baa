#!/usr/bin/env bash
# Placeholder APKs for the stand-in head unit: manifest-only, made with Debian's aapt.
# make.sh PACKAGE VERSIONCODE VERSIONNAME OUT.apk [SIGNER]  (SIGNER goes into META-INF/CERT.RSA)
# With no arguments, lays the four APKs that the program looks up by name.
set -e
if [ $# -eq 0 ]; then
  cd "$(dirname "$0")"
  bash make.sh ru.melbetia.launcher 120 1.2.0 DraraDex-Launcher-1.2.0.apk DraraDex
  bash make.sh ru.draradex.auto 30 0.3.0 DraraDex-Auto-0.3.0.apk DraraDex
  bash make.sh com.andrerinas.headunitrevived 21 2.1.0 HeadUnitRevived-2.1.0.apk andrerinas
  bash make.sh org.smarttube.stable 2100 21.0 SmartTube-21.0.apk yuliskov
  exit 0
fi
tmp=$(mktemp -d)
cat > "$tmp/AndroidManifest.xml" <<XML
<manifest xmlns:android="http://schemas.android.com/apk/res/android" package="$1"
    android:versionCode="$2" android:versionName="$3">
  <application android:label="$1" />
</manifest>
XML
aapt package -f -M "$tmp/AndroidManifest.xml" -I /usr/share/android-framework-res/framework-res.apk -F "$tmp/out.apk" >/dev/null
if [ -n "$5" ]; then
  mkdir -p "$tmp/META-INF" && printf 'placeholder signer %s' "$5" > "$tmp/META-INF/CERT.RSA"
  (cd "$tmp" && aapt add out.apk META-INF/CERT.RSA >/dev/null)
fi
mv "$tmp/out.apk" "$4"
rm -rf "$tmp"
