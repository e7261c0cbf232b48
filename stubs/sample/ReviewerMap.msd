{
  "layers": [
    { "name": "Sessions", "workspacePath": "old.sde", "datasetName": "REVSESSIONTABLE" },
    { "name": "Points", "workspacePath": "old.sde", "datasetName": "REVTABLEPOINT" }
  ]
}
