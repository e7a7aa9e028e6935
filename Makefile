# make: builds the program, its stand-ins and the tests; make test: runs every test under Xvfb;
# make run: starts the registration stand-in and the program.
OUT := src/bin/Debug/net48
TESTS := tests/ScreenBlur.Tests/bin/Debug/net48
NUGET := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)
# Mono finds the user32 and dwmapi stand-ins (libuser32.so, libdwmapi.so) through this path.
export LD_LIBRARY_PATH := $(CURDIR)/$(OUT)

build:
	dotnet build tests/ScreenBlur.Tests/ScreenBlur.Tests.csproj
	gcc -shared -fPIC -Wall -o $(OUT)/libuser32.so stubs/native/user32.c
	gcc -shared -fPIC -Wall -o $(OUT)/libdwmapi.so stubs/native/dwmapi.c

test: build
	xvfb-run -a -s "-screen 0 1280x800x24" mono \
		$(NUGET)/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe \
		$(TESTS)/ScreenBlur.Tests.dll -noshadow -parallel none

run: build
	python3 stubs/registration_service.py $(OUT)/ScreenBlur.exe.config & \
		trap 'kill $$!' EXIT; cd $(OUT) && mono ScreenBlur.exe

.PHONY: build test run
