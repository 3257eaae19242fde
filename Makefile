# Builds the stand-in in stubs/ with gcc, then the library, the bar, the example and the tests.
# `make test` runs the tests.
STUBS = stubs/bin/libuser32.so stubs/bin/libwinmm.so stubs/bin/winamp

all: $(STUBS)
	dotnet build src/WinAmpControlWPFBar
	dotnet build examples/WinAmpExample
	dotnet build tests/WinAmpControl.Tests

test: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs/bin dotnet test --no-build tests/WinAmpControl.Tests

stubs/bin/lib%.so: stubs/winamp.c
	mkdir -p stubs/bin
	gcc -Wall -O2 -shared -fPIC -o $@ $<

stubs/bin/winamp: stubs/winamp.c
	mkdir -p stubs/bin
	gcc -Wall -O2 -o $@ $<

.PHONY: all test
