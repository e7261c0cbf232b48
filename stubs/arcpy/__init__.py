"""Stand-in for the host's Python mapping module, which can't be had here: only the members that
resourceMxd.py calls. A map document (MXD or MSD) is a JSON file:
{"layers": [{"name": ..., "workspacePath": ..., "datasetName": ...}, ...]}
"""
from . import mapping
