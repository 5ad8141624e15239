@rem Stand-in for Visual Studio's vsvars32.bat: puts the MSBuild stand-in first on PATH (this host's PATH, joined with :).
@set PATH=%~dp0../../MSBuild/Current/Bin:%PATH%
