# `make test` builds everything and runs all tests; `make run` starts the data tool.
PRELOAD = LD_PRELOAD=$(CURDIR)/stubs/kernel32.so
XVFB = $(if $(DISPLAY),,xvfb-run -a)

build:
	gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
	dotnet build stubs/PathOfIdle -c Release
	dotnet build tests -c Release

test: build
	$(PRELOAD) $(XVFB) dotnet test tests -c Release --no-build

run: build
	$(PRELOAD) $(XVFB) mono src/bin/Release/net48/NativeHost.exe

.PHONY: build test run
