# Stand-in for the desktop program's WPF script (scripts/pvz-desktop-wpf.ps1), which is not part
# of this project and does not run here. The PowerShell stand-in runs it with sh: it records in
# logs/desktop.log that it was started, and from where, and ends.
mkdir -p logs
echo "$(date -Iseconds) desktop started: $0 in $PWD" >> logs/desktop.log
