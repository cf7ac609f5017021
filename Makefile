STUB = stubs/kernel32/libkernel32.so
KERNEL32_STUB_DEVICES ?= $(CURDIR)/stubs/devices
export KERNEL32_STUB_DEVICES
export LD_LIBRARY_PATH := $(CURDIR)/stubs/kernel32:$(LD_LIBRARY_PATH)

.PHONY: build test run

build: $(STUB)
	dotnet build src

test: $(STUB)
	dotnet test tests/ImageWriter.Tests

# Needs an X display: xvfb-run -a make run
run: build | $(KERNEL32_STUB_DEVICES)
	mono src/bin/Debug/net48/Removable_Media_Image_Writer.exe

$(STUB): stubs/kernel32/kernel32.c
	gcc -Wall -O2 -shared -fPIC -o $@ $<

# Two removable volumes, E: on a 16 MiB drive and F: on an 8 MiB one, and a fixed C:.
$(CURDIR)/stubs/devices:
	mkdir -p $@
	truncate -s 16M $@/PhysicalDrive1
	truncate -s 8M $@/PhysicalDrive2
	ln -s PhysicalDrive1 $@/E
	ln -s PhysicalDrive2 $@/F
	touch $@/C
