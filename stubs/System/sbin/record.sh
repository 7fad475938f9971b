# Sourced by each system stand-in: appends "name arguments" to the file $STANDIN_CALLS and changes
# nothing else. A name listed in $STANDIN_FAIL fails instead, with exit code 1 and a message.
name=$(basename "$0")
echo "$name $*" >> "${STANDIN_CALLS:-/dev/null}"
case " ${STANDIN_FAIL:-} " in
    *" $name "*) echo "$name: failed, as STANDIN_FAIL asks" >&2; exit 1 ;;
esac
