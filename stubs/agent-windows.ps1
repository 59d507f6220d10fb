# Stand-in for the print agent script (scripts/agent-windows.ps1), which is not part of this
# project. The PowerShell stand-in runs it with sh: like the agent, it listens on TCP
# 127.0.0.1:17373 until it is ended, through netcat. Its process id, which stays the one the
# launcher started, is kept in logs/agent.pid.
mkdir -p logs
echo $$ > logs/agent.pid
exec nc -dlk 127.0.0.1 17373
