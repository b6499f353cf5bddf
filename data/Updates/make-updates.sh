#!/bin/sh
# Makes the sample update packages in this folder. An update package (.updpkg) is a zip whose folders
# mirror the programmer's file system; media/card/viper/<Type>Version.xml describes it (UpdatePackage)
# and is installed with the other files, so the programmer then reports the new version.
# Usage: make-updates.sh <Firmware|System> <version> <system constraint> [output folder]
set -e
type=$1; version=$2; constraint=$3; out=$(cd "${4:-$(dirname "$0")}" && pwd)
stage=$(mktemp -d); mkdir -p "$stage/media/card/viper"
cat > "$stage/media/card/viper/${type}Version.xml" <<XML
<UpdatePackage>
  <Type>$type</Type>
  <Version>$version</Version>
  <SystemConstraint>$constraint</SystemConstraint>
  <MainBoardVersion>1.0</MainBoardVersion>
  <InterposerVersion>1.0</InterposerVersion>
  <CacheModuleVersion>1.0</CacheModuleVersion>
</UpdatePackage>
XML
if [ "$type" = Firmware ]; then payload=Viper.exe; else payload=rootfs.img; fi
echo "$type $version" > "$stage/media/card/viper/$payload"
rm -f "$out/${type}Update.$version.updpkg"
(cd "$stage" && 7z a -tzip -bd "$out/${type}Update.$version.updpkg" media > /dev/null)
rm -rf "$stage"
