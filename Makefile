release = src/update/bin/Release
download = stubs/update-server/app/update/main.exe

all: $(release)/update.exe $(release)/libkernel32.so $(download)

$(release)/update.exe: src/update/update.csproj src/Example/*.cs src/Example/Form1.resx src/update/Properties/*.cs
	cd src/update && xbuild /nologo /verbosity:quiet update.csproj

$(release)/libkernel32.so: stubs/kernel32/kernel32.c | $(release)/update.exe
	gcc -shared -fPIC -O2 -Wall -o $@ $<

$(download): stubs/main-app/Program.cs
	mcs -out:$@ $<

# -noreset: an X server that resets when its last client leaves refuses the
# next client for a moment, and the tests start many short-lived clients.
test: all
	xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" bash tests/run.sh

.PHONY: all test
