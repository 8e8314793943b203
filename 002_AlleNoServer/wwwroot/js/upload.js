// Browser-Hilfen der Oberfläche; auf jeder Seite geladen, auch auf den statischen.
window.alleNo = window.alleNo || {};

(function (alleNo) {
    alleNo.copyText = async function (text) {
        try {
            await navigator.clipboard.writeText(text);
        } catch (e) {
            var area = document.createElement('textarea');
            area.value = text;
            document.body.appendChild(area);
            area.select();
            document.execCommand('copy');
            document.body.removeChild(area);
        }
    };

    alleNo.copyFromElement = function (elementId, button) {
        var element = document.getElementById(elementId);
        if (!element) return;
        alleNo.copyText(element.textContent.trim()).then(function () {
            if (!button) return;
            var label = button.textContent;
            button.textContent = 'Kopiert';
            setTimeout(function () { button.textContent = label; }, 1500);
        });
    };

    // Speichert die Wahl hell/dunkel dort, wo App sie beim nächsten Aufruf liest.
    alleNo.setTheme = function (dark) {
        var value = dark ? 'dark' : 'light';
        try { localStorage.setItem('dc-theme', value); } catch (e) { }
        document.cookie = 'dc-theme=' + value + '; path=/; max-age=31536000; SameSite=Lax';
        document.documentElement.classList.toggle('dc-dark', dark);
    };

    // Name und Größe der im Datei-Feld gewählten Datei, oder null.
    alleNo.selectedFile = function (inputId) {
        var input = document.getElementById(inputId);
        var file = input && input.files && input.files[0];
        return file ? { size: file.size, name: file.name } : null;
    };

    // Schickt die gewählte Datei roh per PUT (mit dem Anmelde-Cookie; der Name als ?name=) und meldet
    // den Fortschritt an dotnetRef.OnUploadProgress. Liefert die JSON-Antwort, auch {success:false};
    // sonst wird mit einer lesbaren Meldung abgelehnt.
    alleNo.uploadPackage = function (inputId, url, dotnetRef) {
        return new Promise(function (resolve, reject) {
            var input = document.getElementById(inputId);
            var file = input && input.files && input.files[0];
            if (!file) {
                reject(new Error('Bitte zuerst eine Datei auswählen.'));
                return;
            }
            var xhr = new XMLHttpRequest();
            xhr.open('PUT', url + (url.indexOf('?') < 0 ? '?' : '&') + 'name=' + encodeURIComponent(file.name));
            xhr.setRequestHeader('Content-Type', 'application/octet-stream');
            var last = -1;
            xhr.upload.onprogress = function (e) {
                if (!dotnetRef || !e.lengthComputable) return;
                var percent = Math.floor(e.loaded * 100 / e.total);
                if (percent === last) return;
                last = percent;
                dotnetRef.invokeMethodAsync('OnUploadProgress', percent).catch(function () { });
            };
            xhr.onload = function () {
                var json = null;
                try { json = JSON.parse(xhr.responseText); } catch (e) { }
                if (json && (xhr.status < 300 || 'success' in json)) {
                    resolve(json);
                } else {
                    reject(new Error((json && json.error) || ('Der Server hat die Datei nicht angenommen (HTTP ' + xhr.status +
                        '). Ist die Anmeldung abgelaufen? Dann bitte die Seite neu laden.')));
                }
            };
            xhr.onerror = function () { reject(new Error('Die Verbindung zum Server wurde beim Hochladen unterbrochen.')); };
            xhr.send(file);
        });
    };
})(window.alleNo);
