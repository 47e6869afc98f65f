#!/bin/bash
# Stand-in for a Windows Blender install: lays out in the folder given (default: here) what
# FindBlender and RunBlender see under Mono, with blender.exe a link to Debian's real blender.
# Mono's File/Directory calls read "C:\Program Files\Blender Foundation\" as one name, while its
# Process.Start reads "C:/Program Files/Blender Foundation/", so both stand, the one a link to the other.
set -e
cd "${1:-.}"
mkdir -p "C:/Program Files/Blender Foundation/Blender 3.4"
ln -sfn "$(command -v blender)" "C:/Program Files/Blender Foundation/Blender 3.4/blender.exe"
ln -sfn "C:/Program Files/Blender Foundation" 'C:\Program Files\Blender Foundation\'
