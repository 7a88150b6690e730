release = src/update/bin/Release
download = stubs/update-server/app/update/main.exe

all: $(release)/update.exe $(release)/libkernel32.so $(download)

$(release)/update.exe: src/update/update.csproj src/Example/*.cs src/Example/Form1.resx src/update/Properties/*.cs
	cd src/update && xbuild /nologo /verbosity:quiet update.csproj

$(release)/libkernel32.so: stubs/kernel32/kernel32.c | $(release)/update.exe
	gcc -shared -fPIC -O2 -Wall -o $@ $<

$(download): stubs/main-app/Program.cs
	mcs -out:$@ $<

test: all
	xvfb-run -a bash tests/run.sh

.PHONY: all test
