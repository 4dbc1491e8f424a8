// Stand-in for the Trucky dashboard script: it asks the stand-in connector for /api/version and
// shows the answer. It is not the real dashboard.
(function () {
  'use strict';

  function byId(id) {
    return document.getElementById(id);
  }

  function setStatus(text, kind) {
    var status = byId('status');
    status.textContent = text;
    status.className = 'badge badge-' + kind;
  }

  function show(info, raw) {
    byId('app-name').textContent = info.name || '-';
    byId('app-version').textContent = info.version || '-';
    byId('app-port').textContent = info.port || '-';
    byId('raw').textContent = raw;
  }

  function refresh() {
    setStatus('Connexion au connecteur...', 'wait');
    var request = new XMLHttpRequest();
    request.open('GET', '/api/version?t=' + Date.now(), true);
    request.onload = function () {
      if (request.status !== 200) {
        setStatus('Erreur ' + request.status, 'error');
        byId('raw').textContent = request.responseText;
        return;
      }
      try {
        show(JSON.parse(request.responseText), request.responseText);
        setStatus('Connecte', 'ok');
      } catch (e) {
        setStatus('Reponse illisible', 'error');
        byId('raw').textContent = request.responseText;
      }
    };
    request.onerror = function () {
      setStatus('Connecteur injoignable', 'error');
    };
    request.send();
  }

  byId('refresh').addEventListener('click', refresh);
  refresh();
})();
