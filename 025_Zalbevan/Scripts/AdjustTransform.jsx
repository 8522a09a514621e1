/* Adds the turn to a transform property of the selected layers ("ADBE Position X": the first value of "ADBE Position"); a turn of 0 sets the value of a new layer. */
(function (name, diff) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var index = -1;
    var axis = name.substr(name.length - 2);
    if (name.indexOf("ADBE Rotate") != 0 && (axis == " X" || axis == " Y" || axis == " Z")) {
        index = " X Y Z".indexOf(axis) / 2;
        name = name.substr(0, name.length - 2);
    }

    var layers = comp.selectedLayers;
    var fresh = null;
    if (diff == 0) {
        fresh = comp.layers.addNull();
    }

    app.beginUndoGroup("Transform");
    for (var i = 0; i < layers.length; i++) {
        var property = layers[i].property("ADBE Transform Group").property(name);
        if (property == null) {
            continue;
        }

        var value = property.value;
        var reset = fresh == null ? null : fresh.property("ADBE Transform Group").property(name).value;
        if (value instanceof Array) {
            for (var j = 0; j < value.length; j++) {
                if (index < 0 || index == j) {
                    value[j] = fresh == null ? value[j] + diff : reset[j];
                }
            }
        } else {
            value = fresh == null ? value + diff : reset;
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
})("{parameterName}", {diff});
