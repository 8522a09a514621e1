/* Adds the effect of the match name to each selected layer that can take it. */
(function (matchName) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem)) {
        return;
    }

    var layers = comp.selectedLayers;
    app.beginUndoGroup("Add Effect");
    for (var i = 0; i < layers.length; i++) {
        var effects = layers[i].property("ADBE Effect Parade");
        if (effects != null && effects.canAddProperty(matchName)) {
            effects.addProperty(matchName);
        }
    }

    app.endUndoGroup();
})("{effectMatchName}");
