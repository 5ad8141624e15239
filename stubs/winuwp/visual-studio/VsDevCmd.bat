@rem Stand-in for Visual Studio's developer command prompt script: names its Visual Studio and puts msbuild (beside it) first on PATH (this host's PATH, joined with :).
@echo ** Visual Studio 2019 Developer Command Prompt v16.11
@set PATH=%~dp0:%PATH%
