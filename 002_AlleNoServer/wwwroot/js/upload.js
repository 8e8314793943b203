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
})(window.alleNo);
