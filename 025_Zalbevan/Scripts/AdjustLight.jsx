/* Adds the turn to a light option of the selected light layers (to each part of a colour); a turn of 0 sets the value of a new light. */
(function (name, diff) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var layers = comp.selectedLayers;
    var fresh = null;
    if (diff == 0) {
        fresh = comp.layers.addLight("Light", [comp.width / 2, comp.height / 2]);
    }

    app.beginUndoGroup("Light");
    for (var i = 0; i < layers.length; i++) {
        if (!(layers[i] instanceof LightLayer)) {
            continue;
        }

        var property = layers[i].property("ADBE Light Options Group").property(name);
        var value = fresh == null ? property.value : fresh.property("ADBE Light Options Group").property(name).value;
        if (fresh == null && value instanceof Array) {
            for (var j = 0; j < value.length; j++) {
                value[j] += diff;
            }
        } else if (fresh == null) {
            value += diff;
        }

        property.setValue(value);
    }

    app.endUndoGroup();
    if (fresh != null) {
        fresh.remove();
        for (var k = 0; k < layers.length; k++) {
            layers[k].selected = true;
        }
    }
})({parameterName}, {diff});
