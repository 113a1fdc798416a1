document.title = 'News - ' + document.title;
