@rem Stand-in for Visual Studio's vsvars32.bat: puts its build tools (msbuild) first on PATH (this host's PATH, joined with :).
@set PATH=%~dp0../../MSBuild/bin:%PATH%
