/* Selects the layer after (a step of 1) or before (-1) the first selected layer of the active composition. */
(function (step) {
    var comp = app.project.activeItem;
    if (!(comp instanceof CompItem) || comp.numLayers == 0) {
        return;
    }

    var selected = comp.selectedLayers;
    var index = selected.length > 0 ? selected[0].index + step : 1;
    index = Math.max(1, Math.min(comp.numLayers, index));
    for (var i = 0; i < selected.length; i++) {
        selected[i].selected = false;
    }

    comp.layer(index).selected = true;
})({diff});
