# The settings that point the program at the stand-ins of this folder; source it before
# starting the SQL Server stand-in, the update service, the web client or the tests.
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
# Windows logon and SQL Server's Windows login: the accounts, as DOMAIN:user:password lines.
export NTLM_USER_FILE="${NTLM_USER_FILE:-/tmp/im.ntlm_users}"
[ -f "$NTLM_USER_FILE" ] || printf 'IMTEST:imuser:ImPassword1\n' > "$NTLM_USER_FILE"
# The service control manager: sc.exe on the PATH, and the file of the services it knows.
export PATH="$STUBS/sc/bin:$PATH"
export SC_DATA_FILE="${SC_DATA_FILE:-/tmp/im.sc.services}"
# Program files, where SqlPackage.exe is installed and where FindSqlPackage looks for it.
export ProgramFiles="${ProgramFiles:-$STUBS/ProgramFiles}"
