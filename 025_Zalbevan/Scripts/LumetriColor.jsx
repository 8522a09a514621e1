/* Adds the turn to a Lumetri Color parameter of the selected layers; a turn of 0 sets the value of a new Lumetri Color effect. */
(function (name, diff) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var layers = comp.selectedLayers;
    app.beginUndoGroup("Lumetri Color");
    for (var i = 0; i < layers.length; i++) {
        var effects = layers[i].property("ADBE Effect Parade");
        if (effects == null || effects.property("ADBE Lumetri") == null) {
            continue;
        }

        var value;
        if (diff == 0) {
            var fresh = effects.addProperty("ADBE Lumetri");
            value = fresh.property(name).value;
            fresh.remove();
        } else {
            value = effects.property("ADBE Lumetri").property(name).value + diff;
        }

        effects.property("ADBE Lumetri").property(name).setValue(value);
    }

    app.endUndoGroup();
})({parameterName}, {diff});
