// Betrachter der Fernwartung (/fernwartung): WebSocket zum Relais, Bild auf ein Canvas, Maus und Tastatur zurück.
// Rahmen wie AlleNo.Shared.Dtos.RemoteProtocol: eine binäre Nachricht je Protokollnachricht, erstes Byte =
// RemoteMessageType, danach JSON; Tile: X, Y, Breite, Höhe (je uint16 little-endian), dahinter das JPEG.
window.alleNo = window.alleNo || {};

(function (alleNo) {
    var type = {
        screenInfo: 1, tile: 2, frameEnd: 3, mouseInput: 10, keyInput: 11, secureAttention: 12, viewSettings: 13,
        desktopChanged: 20, heartbeat: 30, notice: 31, consentState: 32
    };
    var tileHeader = 9;

    // Windows-Scancodes (Satz 1) nach KeyboardEvent.code: Index = Scancode; dazu die erweiterten (E0-)Tasten.
    var plainKeys = ('|Escape|Digit1|Digit2|Digit3|Digit4|Digit5|Digit6|Digit7|Digit8|Digit9|Digit0|Minus|Equal|Backspace|Tab' +
        '|KeyQ|KeyW|KeyE|KeyR|KeyT|KeyY|KeyU|KeyI|KeyO|KeyP|BracketLeft|BracketRight|Enter|ControlLeft|KeyA|KeyS' +
        '|KeyD|KeyF|KeyG|KeyH|KeyJ|KeyK|KeyL|Semicolon|Quote|Backquote|ShiftLeft|Backslash|KeyZ|KeyX|KeyC|KeyV' +
        '|KeyB|KeyN|KeyM|Comma|Period|Slash|ShiftRight|NumpadMultiply|AltLeft|Space|CapsLock|F1|F2|F3|F4|F5' +
        '|F6|F7|F8|F9|F10|NumLock|ScrollLock|Numpad7|Numpad8|Numpad9|NumpadSubtract|Numpad4|Numpad5|Numpad6|NumpadAdd|Numpad1' +
        '|Numpad2|Numpad3|Numpad0|NumpadDecimal|||IntlBackslash|F11|F12').split('|');
    var extendedKeys = {
        NumpadEnter: 0x1C, ControlRight: 0x1D, NumpadDivide: 0x35, PrintScreen: 0x37, AltRight: 0x38, Home: 0x47,
        ArrowUp: 0x48, PageUp: 0x49, ArrowLeft: 0x4B, ArrowRight: 0x4D, End: 0x4F, ArrowDown: 0x50, PageDown: 0x51,
        Insert: 0x52, Delete: 0x53, MetaLeft: 0x5B, MetaRight: 0x5C, ContextMenu: 0x5D
    };

    var consentTexts = {
        Pending: 'Warte auf die Zustimmung am PC …',
        Granted: 'Der Benutzer hat den Zugriff erlaubt.',
        Denied: 'Der Benutzer hat den Zugriff abgelehnt.',
        Timeout: 'Am PC hat niemand geantwortet – kein Zugriff.',
        NoUser: 'Am PC ist niemand angemeldet, der zustimmen kann – kein Zugriff.'
    };

    var current = null;

    function encode(kind, payload) {
        var body = payload === undefined ? new Uint8Array(0) : new TextEncoder().encode(JSON.stringify(payload));
        var message = new Uint8Array(1 + body.length);
        message[0] = kind;
        message.set(body, 1);
        return message;
    }

    function decode(bytes) {
        return JSON.parse(new TextDecoder().decode(bytes.subarray(1)));
    }

    function send(kind, payload) {
        if (current && current.socket.readyState === WebSocket.OPEN) current.socket.send(encode(kind, payload));
    }

    function drawTile(canvas, bytes) {
        var view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
        var x = view.getUint16(1, true), y = view.getUint16(3, true), w = view.getUint16(5, true), h = view.getUint16(7, true);
        createImageBitmap(new Blob([bytes.subarray(tileHeader)], { type: 'image/jpeg' })).then(function (image) {
            canvas.getContext('2d').drawImage(image, x, y, w, h);
            image.close();
        });
    }

    function onMessage(session, bytes) {
        switch (bytes[0]) {
            case type.screenInfo:
                var info = decode(bytes);
                session.canvas.width = info.width;
                session.canvas.height = info.height;
                session.status.textContent = 'Verbunden' + (info.desktopName ? ' – Desktop ' + info.desktopName : '') +
                    (session.control ? '' : ' (nur ansehen)');
                break;
            case type.tile:
                drawTile(session.canvas, bytes);
                break;
            case type.desktopChanged:
                session.status.textContent = 'Verbunden – Desktop ' + decode(bytes);
                break;
            case type.notice:
                session.status.textContent = decode(bytes);
                break;
            case type.consentState:
                var outcome = decode(bytes).outcome;
                session.status.textContent = consentTexts[outcome] || '';
                session.refused = outcome !== 'Pending' && outcome !== 'Granted';
                break;
        }
    }

    // Pixel des Canvas = Pixel des entfernten Bildschirms; das Canvas wird nur per CSS verkleinert.
    function mouse(session, e, button, down, wheel) {
        var rect = session.canvas.getBoundingClientRect();
        send(type.mouseInput, {
            x: Math.round((e.clientX - rect.left) * session.canvas.width / rect.width),
            y: Math.round((e.clientY - rect.top) * session.canvas.height / rect.height),
            button: button, down: down, wheel: wheel
        });
    }

    function key(e, down) {
        var extended = extendedKeys.hasOwnProperty(e.code);
        var scanCode = extended ? extendedKeys[e.code] : plainKeys.indexOf(e.code);
        e.preventDefault();
        if (scanCode > 0) send(type.keyInput, { scanCode: scanCode, extended: extended, down: down });
    }

    function attachInput(session) {
        var canvas = session.canvas, buttons = [1, 3, 2];
        var handlers = {
            mousemove: function (e) { mouse(session, e, 0, false, 0); },
            mousedown: function (e) { canvas.focus(); e.preventDefault(); mouse(session, e, buttons[e.button] || 0, true, 0); },
            mouseup: function (e) { e.preventDefault(); mouse(session, e, buttons[e.button] || 0, false, 0); },
            wheel: function (e) { e.preventDefault(); if (e.deltaY) mouse(session, e, 0, false, e.deltaY < 0 ? 120 : -120); },
            contextmenu: function (e) { e.preventDefault(); },
            keydown: function (e) { key(e, true); },
            keyup: function (e) { key(e, false); }
        };
        Object.keys(handlers).forEach(function (name) { canvas.addEventListener(name, handlers[name], { passive: false }); });
        session.detach = function () {
            Object.keys(handlers).forEach(function (name) { canvas.removeEventListener(name, handlers[name]); });
        };
    }

    alleNo.remoteStart = function (canvas, status, sessionId, control, quality) {
        alleNo.remoteStop();
        var scheme = location.protocol === 'https:' ? 'wss://' : 'ws://';
        var socket = new WebSocket(scheme + location.host + '/api/remote/' + sessionId + '/viewer');
        socket.binaryType = 'arraybuffer';
        var session = current = { socket: socket, canvas: canvas, status: status, control: control, detach: function () { } };
        status.textContent = 'Warte auf den PC – er meldet sich bei seiner nächsten Abfrage …';
        socket.onopen = function () {
            send(type.viewSettings, { monitor: -1, quality: quality, maxFps: 20 });
            if (control) attachInput(session);
        };
        socket.onmessage = function (e) { onMessage(session, new Uint8Array(e.data)); };
        socket.onclose = function (e) {
            session.detach();
            if (current === session) current = null;
            if (!session.stopped && !session.refused) status.textContent = 'Sitzung beendet' + (e.reason ? ': ' + e.reason : '.');
        };
    };

    alleNo.remoteSettings = function (quality) {
        send(type.viewSettings, { monitor: -1, quality: quality, maxFps: 20 });
    };

    alleNo.remoteSecureAttention = function () {
        send(type.secureAttention);
    };

    alleNo.remoteStop = function () {
        if (!current) return;
        current.stopped = true;
        current.status.textContent = 'Sitzung beendet.';
        current.detach();
        current.socket.close();
        current = null;
    };
})(window.alleNo);
