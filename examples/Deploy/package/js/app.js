// Marks every page of the intranet with the package's banner.
document.addEventListener('DOMContentLoaded', function () {
    document.body.classList.add('intranet-branding');
});
