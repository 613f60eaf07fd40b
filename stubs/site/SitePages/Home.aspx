<%@ Page Language="C#" %>
<html>
<body>
  <p>Stand-in page. Test card 4111-1111-1111-1111 (not a real card).</p>
</body>
</html>
