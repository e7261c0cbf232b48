"""Stand-in for the host's mapping module (see __init__.py): map documents as JSON files of layers."""
import json


class Layer(object):
    def __init__(self, layer):
        self._layer = layer
        self.name = layer["name"]
        self.workspacePath = layer["workspacePath"]

    def findAndReplaceWorkspacePath(self, find_workspace_path, replace_workspace_path, validate):
        if self.workspacePath == find_workspace_path:
            self.workspacePath = self._layer["workspacePath"] = replace_workspace_path


class MapDocument(object):
    def __init__(self, mxd_path):
        self.filePath = mxd_path
        with open(mxd_path) as mxd:
            self._document = json.load(mxd)
        self._layers = [Layer(layer) for layer in self._document["layers"]]

    def save(self):
        _write(self._document, self.filePath)


def ListLayers(map_document):
    return list(map_document._layers)


def ConvertToMSD(map_document, out_msd):
    _write(map_document._document, out_msd)


def _write(document, path):
    with open(path, "w") as out:
        json.dump(document, out, indent=2)
