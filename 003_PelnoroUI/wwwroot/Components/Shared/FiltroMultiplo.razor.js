// Filter popovers open in the top layer, centred by default: place each one under the button that
// opens it, at least as wide as the button (the stylesheet reads --trigger-width).
document.addEventListener('beforetoggle', event => {
  const menu = event.target;
  if (event.newState !== 'open' || !(menu instanceof HTMLElement) || !menu.matches('.state-checklist-menu[popover]')) return;
  const pulsante = document.querySelector(`[popovertarget="${menu.id}"]`);
  if (!pulsante) return;
  const area = pulsante.getBoundingClientRect();
  menu.style.inset = 'auto';
  menu.style.top = `${area.bottom + 4}px`;
  menu.style.left = `${Math.max(8, area.left)}px`;
  menu.style.setProperty('--trigger-width', `${area.width}px`);
}, true);
