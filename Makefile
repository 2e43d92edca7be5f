LIB = stubs/softwaretelemetry/libsoftwaretelemetry64.so
export LD_LIBRARY_PATH := $(CURDIR)/stubs/softwaretelemetry
export SOFTWARETELEMETRY_LOG ?= $(CURDIR)/.run/telemetry.log

build: $(LIB)
	mkdir -p .run
	dotnet build OnlineShop.slnx

$(LIB): stubs/softwaretelemetry/softwaretelemetry.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

test:
	./start.sh dotnet test tests --no-build

example: build
	mono apm/example/bin/Debug/net48/Example.exe

.PHONY: build test example
