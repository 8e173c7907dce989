// Escape inside an editor marked data-escape-editor: an open result list (data-escape-dismiss) closes
// first; otherwise the editor's cancel control (data-escape-cancel) is clicked when it declares
// aria-keyshortcuts="Escape" and is enabled.
document.addEventListener('keydown', event => {
  if (event.key !== 'Escape' || event.defaultPrevented) return;
  const origine = event.target instanceof Element ? event.target : null;
  // With nothing focused the last editor on the page (the topmost dialog) takes the key.
  const editori = document.querySelectorAll('[data-escape-editor]');
  const editor = !origine || origine === document.body
    ? editori[editori.length - 1]
    : origine.closest('[data-escape-editor]');
  if (!editor) return;

  const chiudi = editor.querySelector('[data-escape-dismiss]');
  if (chiudi) {
    // Inside the list's own selector the component closes it on its own key handler.
    if (!chiudi.parentElement?.contains(origine) && !chiudi.disabled) chiudi.click();
    event.preventDefault();
    return;
  }

  const annulla = editor.querySelector('[data-escape-cancel][aria-keyshortcuts="Escape"]');
  if (annulla && !annulla.disabled) {
    event.preventDefault();
    annulla.click();
  }
});
