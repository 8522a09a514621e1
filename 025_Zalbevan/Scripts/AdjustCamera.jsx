/* Adds the turn to a camera option of the selected camera layers; a turn of 0 sets the value of a new camera. */
(function (name, diff) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var layers = comp.selectedLayers;
    var fresh = null;
    if (diff == 0) {
        fresh = comp.layers.addCamera("Camera", [comp.width / 2, comp.height / 2]);
    }

    app.beginUndoGroup("Camera");
    for (var i = 0; i < layers.length; i++) {
        if (!(layers[i] instanceof CameraLayer)) {
            continue;
        }

        var property = layers[i].property("ADBE Camera Options Group").property(name);
        property.setValue(fresh == null ? property.value + diff : fresh.property("ADBE Camera Options Group").property(name).value);
    }

    app.endUndoGroup();
    if (fresh != null) {
        fresh.remove();
        for (var k = 0; k < layers.length; k++) {
            layers[k].selected = true;
        }
    }
})({parameterName}, {diff});
