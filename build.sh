#!/usr/bin/env bash
# Builds everything (the native crypto stand-in with gcc, the C# parts with the .NET SDK) and runs
# what the README names:
#   ./build.sh                 build everything
#   ./build.sh test            build, then run all tests under Mono and Xvfb
#   ./build.sh example ARGS    run the DecryptService example
#   ./build.sh reader [ARGS]   run the reader stand-in (stubs/Reader)
#   ./build.sh demo            run the demo window (MTPPSCRACS_Demo)
set -euo pipefail
cd "$(dirname "$0")"
export LD_LIBRARY_PATH="$PWD/build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
bin() { echo "build/bin/$1/Release/$1.${2:-exe}"; }

build() {
    mkdir -p build/native
    gcc -shared -fPIC -O2 -Wall -o build/native/libDUKPT3Dx64.DLL.so stubs/DUKPT3D/dukpt3d.c -lcrypto
    dotnet build MTPPSCRA.slnx -c Release -nologo -v q
}

case "${1:-build}" in
    build) build ;;
    test)
        build
        packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
        xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$(bin Tests dll)" -parallel none
        ;;
    example) shift; mono "$(bin DecryptExample)" "$@" ;;
    reader) shift; mono "$(bin Reader)" "$@" ;;
    demo) mono "$(bin MTPPSCRACS_Demo)" ;;
    *) echo "usage: $0 [build|test|example ARGS|reader ARGS|demo]"; exit 1 ;;
esac
