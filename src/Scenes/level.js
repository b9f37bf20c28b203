// Shared by the built-in pages: the window posts {"volume": N}, 0 to 100, when the page has loaded
// and when the level changes, and the level is drawn as a row of blocks and a number.
window.chrome.webview.addEventListener("message", event => {
  const volume = event.data.volume;
  document.getElementById("level").textContent = "■".repeat(Math.round(volume / 10)).padEnd(10, "□") + " " + volume;
});
