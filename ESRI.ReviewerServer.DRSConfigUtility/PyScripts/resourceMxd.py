"""Resources a map document: points every layer of the MXD at the new workspace, saves it and
rebuilds the MSD beside it from it. Runs on Python 2.7 and 3.

Usage: resourceMxd.py <mxd> <new workspace> <script folder>
"""
import os
import sys

import arcpy


def resource(mxdPath, newWorkspace):
    mxd = arcpy.mapping.MapDocument(mxdPath)
    for layer in arcpy.mapping.ListLayers(mxd):
        print("Layer %s: %s -> %s" % (layer.name, layer.workspacePath, newWorkspace))
        layer.findAndReplaceWorkspacePath(layer.workspacePath, newWorkspace, False)
    mxd.save()
    print("Saved " + mxdPath)

    msdPath = os.path.splitext(mxdPath)[0] + ".msd"
    arcpy.mapping.ConvertToMSD(mxd, msdPath)
    print("Rebuilt " + msdPath)


if __name__ == "__main__":
    try:
        resource(sys.argv[1], sys.argv[2])
    except Exception as e:
        print("Error: %s" % e)
        sys.exit(1)
