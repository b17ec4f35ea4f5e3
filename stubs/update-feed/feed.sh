#!/usr/bin/env bash
# Stand-in for the release feed (the web server publishing signed client updates that
# AppSettings UpdateFeedUrl points at). release_key / release_key.pub is a TEST key pair made
# only for this stand-in; never sign a real release with it.
#   feed.sh build VERSION [OUT [PACKAGE_DIR]]  write OUT/manifest.json, its .sig and the package
#                                               zip (PACKAGE_DIR's contents, or one small file)
#   feed.sh serve [OUT [PORT]]                 serve OUT on http://127.0.0.1:PORT/
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cmd=${1:?build or serve}
if [ "$cmd" = serve ]; then
  exec python3 -m http.server --bind 127.0.0.1 --directory "${2:-$here/www}" "${3:-18432}"
fi
version=${2:?version}; out=$(mkdir -p "${3:-$here/www}" && cd "${3:-$here/www}" && pwd)
package="ZenveTro-$version.zip"
src=${4:-}
if [ -z "$src" ]; then
  src=$(mktemp -d); trap 'rm -rf "$src"' EXIT
  echo "stand-in release $version" >"$src/RELEASE.txt"
fi
rm -f "$out/$package" "$out/manifest.json.sig"
(cd "$src" && python3 -m zipfile -c "$out/$package" *)
size=$(stat -c %s "$out/$package")
sha=$(sha256sum "$out/$package" | cut -d' ' -f1)
printf '{"Version":"%s","NotesKo":["%s 테스트 릴리스","서명된 스탠드인 패키지"],"Size":%s,"Sha256":"%s","PackageUrl":"%s"}\n' \
  "$version" "$version" "$size" "$sha" "$package" >"$out/manifest.json"
chmod 600 "$here/release_key"   # ssh-keygen refuses a key others can read; git checks out 644
ssh-keygen -q -Y sign -f "$here/release_key" -n file "$out/manifest.json"
