# Stand-in for Visual Studio's vsvars32.bat (sourced by the cmd.exe stand-in): puts the MSBuild stand-in on PATH.
export PATH="$(cd "$(dirname "${BASH_SOURCE[0]}")/../../MSBuild/Current/Bin" && pwd):$PATH"
