# `make` builds the stand-ins in stubs/ and the three parts; `make test` builds and runs the tests.
STUBS := stubs/bin/libole32.so stubs/bin/libuser32.so stubs/bin/libkernel32.so

build: $(STUBS)
	dotnet build MediaSOS.sln

stubs/bin/lib%.so: stubs/%.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -Wall -Wextra -o $@ $<

test: build
	LD_LIBRARY_PATH=$(CURDIR)/stubs/bin dotnet test MediaSOS.sln --no-build

.PHONY: build test
