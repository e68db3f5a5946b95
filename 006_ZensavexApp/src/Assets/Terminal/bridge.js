// Wires the xterm.js terminal to WebTerminalSession. The host writes through window.zensavexTerm
// (write/paste take base64 UTF-8); the page posts JSON messages back through invokeCSharpAction:
// ready/resize {cols, rows}, input {dataB64}, paste, openLink {url},
// findFileLinks {id, y, lines: [{y, text, wrapped}]}, openDocument {path}.
(function () {
  function post(msg) {
    try {
      if (typeof invokeCSharpAction === 'function') { invokeCSharpAction(JSON.stringify(msg)); }
    } catch (e) { /* the host is going away */ }
  }
  function toB64(text) {
    var bytes = new TextEncoder().encode(text), bin = '';
    for (var i = 0; i < bytes.length; i++) { bin += String.fromCharCode(bytes[i]); }
    return btoa(bin);
  }
  function fromB64(b64) {
    var bin = atob(b64), bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) { bytes[i] = bin.charCodeAt(i); }
    return bytes;
  }

  var options = {
    cursorBlink: true,
    fontFamily: 'Menlo, "DejaVu Sans Mono", Consolas, monospace',
    fontSize: 13,
    scrollback: 10000,
    allowProposedApi: true,
    // Porta.Pty 1.0.7 starts Linux PTYs with opost/onlcr off, so a bare \n from the shell must
    // also return to column 0 here.
    convertEol: true,
    theme: { background: '#1e1e1e' }
  };
  var host = window.zensavexHostOptions || {};
  for (var k in host) { options[k] = host[k]; }

  // The xterm.js bundle puts its exports on the global object, so Terminal is the class itself.
  var term = new Terminal(options);
  var fit = new FitAddon.FitAddon();
  term.loadAddon(fit);
  term.loadAddon(new WebLinksAddon.WebLinksAddon(function (event, uri) { post({ type: 'openLink', url: uri }); }));
  term.open(document.getElementById('terminal'));

  term.onData(function (data) { post({ type: 'input', dataB64: toB64(data) }); });
  term.onBinary(function (data) {
    var bin = '';
    for (var i = 0; i < data.length; i++) { bin += String.fromCharCode(data.charCodeAt(i) & 255); }
    post({ type: 'input', dataB64: btoa(bin) });
  });
  term.onResize(function (size) { post({ type: 'resize', cols: size.cols, rows: size.rows }); });

  // Paste goes through the host, which reads the clipboard and answers with paste().
  term.attachCustomKeyEventHandler(function (e) {
    if (e.type === 'keydown' && (e.key === 'v' || e.key === 'V') && (e.metaKey || (e.ctrlKey && e.shiftKey))) {
      post({ type: 'paste' });
      return false;
    }
    return true;
  });
  document.addEventListener('paste', function (e) { e.preventDefault(); e.stopPropagation(); post({ type: 'paste' }); }, true);

  // File references: the host finds them in the rows around the hovered line.
  var pendingLinks = {}, nextLinkId = 1;
  term.registerLinkProvider({
    provideLinks: function (y, callback) {
      var buffer = term.buffer.active, lines = [];
      for (var row = Math.max(1, y - 2); row <= y + 2; row++) {
        var line = buffer.getLine(row - 1);
        if (!line) { continue; }
        // wrapped: the row continues the one above (xterm's isWrapped), which is how
        // TerminalFileLinks joins rows into lines.
        lines.push({ y: row, text: line.translateToString(false), wrapped: !!line.isWrapped });
      }
      var id = nextLinkId++;
      pendingLinks[id] = callback;
      post({ type: 'findFileLinks', id: id, y: y, lines: lines });
    }
  });

  var refitTimer = null;
  function refit() {
    try { fit.fit(); } catch (e) { /* not laid out yet */ }
  }
  window.addEventListener('resize', function () {
    if (refitTimer) { clearTimeout(refitTimer); }
    refitTimer = setTimeout(refit, 30);
  });

  window.zensavexTerm = {
    write: function (b64) { term.write(fromB64(b64)); },
    paste: function (b64) { term.paste(new TextDecoder().decode(fromB64(b64))); },
    focus: function () { term.focus(); },
    refit: refit,
    fileLinks: function (id, ranges) {
      var callback = pendingLinks[id];
      delete pendingLinks[id];
      if (!callback) { return; }
      if (!ranges || ranges.length === 0) { callback(undefined); return; }
      callback(ranges.map(function (r) {
        return {
          range: { start: { x: r.startIndex + 1, y: r.startY }, end: { x: r.endIndex, y: r.endY } },
          text: r.path,
          activate: function () { post({ type: 'openDocument', path: r.path }); }
        };
      }));
    }
  };

  refit();
  post({ type: 'ready', cols: term.cols, rows: term.rows });
})();
