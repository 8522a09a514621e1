/* Toggles a switch of the selected layers: a layer attribute (enabled, solo, shy, ...), or the quality between best and draft. */
(function (name) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var layers = comp.selectedLayers;
    app.beginUndoGroup("Toggle Layer Switch");
    for (var i = 0; i < layers.length; i++) {
        var layer = layers[i];
        if (layer.locked && name != "locked") {
            continue;
        }

        if (name == "qualityAndSampling") {
            layer.quality = layer.quality == LayerQuality.BEST ? LayerQuality.DRAFT : LayerQuality.BEST;
        } else if (layer[name] !== undefined) {
            layer[name] = !layer[name];
        }
    }

    app.endUndoGroup();
})("{switchName}");
