namespace Zalbevan
{
    /// <summary>
    /// The controls of the devices, as the device reports them (its control id cast to this type).
    /// None (0) is no control. For encoder events, ids up to Button7 are dials, Button8 is the wheel
    /// and any other id above Button7 is an encoder. The key codes of the older keyboard-driven
    /// plug-ins carry their Windows virtual-key values.
    /// </summary>
    public enum DeviceControlCode
    {
        None = 0,

        // The first console's dials 1 to 6 (its seventh is Button7), named so that a layout holding them can be saved.
        Dial1 = 1,
        Dial2 = 2,
        Dial3 = 3,
        Dial4 = 4,
        Dial5 = 5,
        Dial6 = 6,

        // Numbered device buttons (the secondary-function choices of the later consoles).
        Button7 = 7,
        Button8 = 8,
        Button9 = 9,
        Button10 = 10,

        // First-console buttons (its secondary-function choices).
        DialDown = 11,
        Fn1 = 12,
        Fn2 = 13,

        // Keyboard keys of the older plug-ins: digits 1 to 8 and function keys (virtual-key values).
        n1 = 49,
        n2 = 50,
        n3 = 51,
        n4 = 52,
        n5 = 53,
        n6 = 54,
        n7 = 55,
        n8 = 56,
        F2 = 113,
        F3 = 114,
        F4 = 115,
        F5 = 116,
        F6 = 117,
        F7 = 118,
        F12 = 123,

        // Photoshop console: controls that both turn and press.
        aa1g = 256,
        bkg = 257,
        brsz = 258,
        atl = 259,
        atr = 260,
        abl = 261,
        abr = 262,
        brv = 263,
        dr = 264,
        fl = 265,
        fn = 266,
        fx = 267,
        la = 268,
        ld = 269,
        lm = 270,

        // Photoshop console: buttons.
        mm = 288,
        mt = 289,
        op = 290,
        psz = 291,
        rd = 292,
        rr = 293,

        // Photoshop console: tool buttons.
        cropRotate = 320,
        rectangleTool = 321,
        horizontalType = 322,
        ellipticalMarqueeTool = 323,
        magicWandTool = 324,
        verticalType = 325,
        moveTool = 326,
        lassoTool = 327,
        eyedropperTool = 328,
        polygonalLassoTool = 329,
        brushTool = 330,
        penTool = 331,
        handTool = 332,
        zoomTool = 333,
        eraserTool = 334,
        gradientTool = 335,
        cloneStampTool = 336,
        spotHealingBrushTool = 337,
        historyBrushTool = 338,
        dodgeTool = 339,
        burnTool = 340,
        blurTool = 341,
        pathSelectionTool = 342,
        quickSelectionTool = 343,
        rectangularMarqueeTool = 344,
        objectSelectionTool = 345,
    }
}
