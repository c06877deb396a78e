#!/bin/bash
# Builds the manifoldc stand-in (see manifoldc.cpp) into build/libmanifoldc.so,
# exporting only the manifold_* functions.
# Needs: apt-get install -y libcgal-dev g++
set -e
cd "$(dirname "$0")"
mkdir -p build
echo '{ global: manifold_*; local: *; };' > build/exports.map
g++ -std=c++17 -O2 -DNDEBUG -fPIC -shared -fvisibility=hidden -Wl,--version-script=build/exports.map \
    -o build/libmanifoldc.so manifoldc.cpp -lgmp -lmpfr
