# Stand-in for the runtime's side-loading script strings, copied next to a test bundle.
ConvertFrom-StringData @'
PackageFound=Found package: {0}
'@
