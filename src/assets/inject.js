// Runs in pages outside cor.local: a button that posts the way back home to the app.
(function () {
  if (document.getElementById('cor-gohome')) return;
  var button = document.createElement('button');
  button.id = 'cor-gohome';
  button.textContent = 'Home';
  button.style.position = 'fixed';
  button.style.top = '0';
  button.style.right = '0';
  button.onclick = function () {
    window.chrome.webview.postMessage(JSON.stringify({ action: 'gohome' }));
  };
  document.body.appendChild(button);
})();
