// Shows the Jalali (Persian calendar) form of each date field marked data-jalali beside it.
document.querySelectorAll('input[type=date][data-jalali]').forEach(function (input) {
    var hint = document.createElement('span');
    hint.className = 'jdp-hint';
    input.after(hint);
    function show() {
        hint.textContent = input.value ? new Date(input.value).toLocaleDateString('fa-IR-u-ca-persian') : '';
    }
    input.addEventListener('change', show);
    show();
});
