# The task "ClinicOS Server" that a server install registers, for the schtasks.exe stand-in: runs the server's start script.
exec sh "$(dirname "$0")/../ClinicOS-Server.cmd"
