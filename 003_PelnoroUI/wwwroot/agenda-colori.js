// Opens the agenda colours dialog as a modal. Escape (the dialog's cancel event) does not close it
// directly: it clicks the [data-annulla] button, so the component decides and stays in step.
export function apri(dialog) {
  dialog.addEventListener('cancel', event => {
    event.preventDefault();
    dialog.querySelector('[data-annulla]')?.click();
  });
  if (!dialog.open) dialog.showModal();
}
