#!/bin/bash
# Stand-in for the SteamCMD program: runs "+runscript <file>" from the working directory, acting on each line.
KNOWN=" 90 4020 258550 896660 233780 "
DIR=.
LOGINS="$(dirname "$0")/config/logins"
fail() { echo "$1"; exit "$2"; }
[ "$1" = "+runscript" ] && [ -f "$2" ] || fail "ERROR! Usage: steamcmd.sh +runscript <file>" 1
while read -r cmd a b rest <&3 || [ -n "$cmd" ]; do
	case "$cmd" in
	force_install_dir) DIR=${a//\"/}; mkdir -p "$DIR" ;;
	login)
		# A good login is remembered per user, so a later run as that user needs no password.
		grep -qxF "$a" "$LOGINS" 2>/dev/null && { echo "Logging in user '$a' to Steam Public...OK"; continue; }
		echo "Logging in user '$a' to Steam Public..."
		if [ "$a" != anonymous ]; then
			read -r pass
			[ -n "$pass" ] || fail "FAILED (Invalid Password)" 5
			echo "Please enter the current code from your Steam Guard Mobile Authenticator app"
			read -r code
			[ -n "$code" ] || fail "Two-factor code:FAILED" 5
			mkdir -p "${LOGINS%/*}"; echo "$a" >> "$LOGINS"
		fi
		echo "OK" ;;
	set_download_throttle) echo "Download throttle set to $a" ;;
	@sSteamCmdForcePlatformType) echo "Platform type forced to $a" ;;
	app_set_config) echo "App $a config $b set to $rest" ;;
	app_update)
		[[ $KNOWN == *" $a "* ]] || fail "ERROR! Failed to install app '$a' (No subscription)" 8
		beta=; [ "$b" = -beta ] && beta=${rest%% *}
		stages=("0x61 downloading"); [[ " $b $rest " == *" validate "* ]] && stages=("0x5 validating" "${stages[@]}")
		for s in "${stages[@]}"; do
			for p in 0 25 50 75 100; do
				echo " Update state (${s% *}) ${s#* }, progress: $p.00 ($((p * 10485760)) / 1048576000)"; sleep 0.05
			done
		done
		{ mkdir -p "$DIR/steamapps" && echo "$a" > "$DIR/steam_appid.txt"; } 2>/dev/null || fail "Error! App '$a' state is 0x606 after update job." 8
		now=$(date +%s)
		printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"installdir"\t\t"%s"\n\t"LastUpdated"\t\t"%s"\n\t"buildid"\t\t"%s"\n\t"BetaKey"\t\t"%s"\n}\n' "$a" "$DIR" "$now" "$((now / 60))" "$beta" > "$DIR/steamapps/appmanifest_$a.acf"
		echo "Success! App '$a' fully installed." ;;
	workshop_download_item)
		mkdir -p "$DIR/steamapps/workshop/content/$a/$b"
		echo "Success. Downloaded item $b to \"$(cd "$DIR" && pwd)/steamapps/workshop/content/$a/$b\" (0 bytes)" ;;
	quit) exit 0 ;;
	esac
done 3< "$2"
