/* Applies the animation preset (.ffx) to each selected layer. */
(function (file) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem) || !file.exists) {
        return;
    }

    var layers = comp.selectedLayers;
    app.beginUndoGroup("Apply Preset");
    for (var i = 0; i < layers.length; i++) {
        layers[i].applyPreset(file);
    }

    app.endUndoGroup();
})(new File("{presetFilePath}"));
